/*
 * Provides two HTTP endpoints for invoice detail lines stored in STOKHAR2. The GET endpoint checks
 * the caller and opens a connection for the named company. It joins STOKHAR2 with STOK on stock
 * code to add the stock name, filters on six header values and maps each row to a
 * FaturaDetayModel. The DELETE endpoint reads one line's header keys and totals by ID, deletes the
 * line and passes the captured values to two master-update helpers. When no line of that document
 * remains, it also deletes the matching IRSALIYEMASTER2, FATURAMASTER2 and CARIHAREKETLER2 rows.
 * Both endpoints return any exception as a 500 response.
 */
using DorraTor.Models;
using DorraTor.Helpers;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        #region FaturaDetay

        /// <summary>
        /// Fatura detaylarını getirir.
        /// </summary>
        /// <param name="musteriKodu">Müşteri kodu.</param>
        /// <param name="evrakSeri">Evrak seri numarası.</param>
        /// <param name="evrakSira">Evrak sıra numarası.</param>
        /// <param name="kullaniciAdi">Kullanıcı adı.</param>
        /// <param name="lisansNumarasi">Lisans numarası.</param>
        /// <param name="sirketAdi">Şirket adı.</param>
        /// <param name="alisSatisTipi">Alış/Satış tipi.</param>
        /// <param name="evrakTipi">Evrak tipi.</param>
        /// <param name="normalIade">Normal/İade bilgisi.</param>
        /// <returns>Fatura detay listesi.</returns>
        [HttpGet("GetEvrakDetay")]
        public async Task<IActionResult> GetEvrakDetay(string kullaniciAdi, string lisansNumarasi, string sirketAdi,
                                                       string evrakSeri, long? evrakSira, string musteriKodu,
                                                       string alisSatisTipi, string evrakTipi, string normalIade)
        {
            // Every exception below is caught by the handler at the end and returned as 500. This
            // covers authentication, opening the connection, a column name missing from the result
            // set and a failed conversion while mapping a row.
            try
            {
                // Authentication runs before the connection string is looked up, so a failed check
                // returns 401 without opening the company database.
                var isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                // The same sirketAdi value both authenticates the caller and selects which company
                // database the query runs against.
                var connectionString = GetSirketConnectionString(sirketAdi);
                using (SqlConnection connection = new(connectionString))
                {
                    // The connection belongs to the using block, so it is disposed on each return
                    // path: 404, 200, and an exception caught outside.
                    await connection.OpenAsync();

                    // The join keeps only detail lines whose STOKKODU exists in STOK. SELECT *
                    // returns every column of both tables, and STOKADI is added explicitly for the
                    // mapping below. Apart from STOKKODU, the filter columns are unqualified, so
                    // each must resolve to a single table.
                    string query = @"SELECT *,S.STOKADI FROM STOKHAR2 D ,STOK S
             WHERE D.STOKKODU=S.STOKKODU AND EVRAKSERI = @evrakSeri 
             AND EVRAKSIRA = @evrakSira  and MUSTERIKODU=@MusteriKodu and TIPI=@AlisSatisTipi  AND EVRAKTIPI=@EvrakTipi and NORMALIADE=@NormalIade";

                    using SqlCommand command = new SqlCommand(query, connection);
                    command.Parameters.AddWithValue("@evrakSeri", evrakSeri);
                    // SqlClient treats a parameter holding a null reference as not supplied and
                    // fails the command. A null evrakSira is therefore sent as DBNull.Value.
                    command.Parameters.AddWithValue("@evrakSira", (object?)evrakSira ?? DBNull.Value);
                    command.Parameters.AddWithValue("@MusteriKodu", musteriKodu);
                    command.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                    command.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                    command.Parameters.AddWithValue("@NormalIade", normalIade);

                    using SqlDataReader reader = await command.ExecuteReaderAsync();

                    // HasRows is checked before any read, so a query that matches nothing returns
                    // 404 rather than 200 with an empty list.
                    if (!reader.HasRows)
                    {
                        return NotFound("Belirtilen kritere uygun IrsaliyeDetay kaydı bulunamadı.");
                    }

                    List<FaturaDetayModel> faturaDetayListesi = new List<FaturaDetayModel>();

                    while (await reader.ReadAsync())
                    {
                        // Columns are read by name, so a column absent from the result throws and
                        // becomes a 500. For string columns, a database NULL becomes an empty
                        // string rather than null. An "as" cast gives null when the value is
                        // DBNull and also when the stored runtime type differs from the target;
                        // for example, a decimal value read "as double?" becomes null. ID uses
                        // Convert.ToInt32 instead, so a NULL ID throws.
                        var detay = new FaturaDetayModel
                        {
                            ID = Convert.ToInt32(reader["ID"]),
                            SatirTipi = reader["SATIRTIPI"].ToString(),
                            FisNo = reader["FISNO"].ToString(),
                            EvrakSeri = reader["EVRAKSERI"].ToString(),
                            EvrakSira = reader["EVRAKSIRA"] as long?,
                            StokKodu = reader["STOKKODU"].ToString(),
                            StokAdi = reader["STOKADI"].ToString(),
                            MusteriKodu = reader["MUSTERIKODU"].ToString(),
                            Tarih = reader["TARIH"] as DateTime?,
                            TeslimTarihi = reader["TESLIMTARIHI"] as DateTime?,
                            OdemeTarihi = reader["ODEMETARIHI"] as DateTime?,
                            Miktar = reader["MIKTAR"] as double?,
                            Fiyat = reader["FIYAT"] as double?,
                            BirimFiyat = reader["BIRIMFIYAT"] as double?,
                            BirimKodu = reader["BIRIMKODU"].ToString(),
                            Iskonto1 = reader["ISKONTO1"] as double?,
                            Iskonto2 = reader["ISKONTO2"] as double?,
                            Iskonto3 = reader["ISKONTO3"] as double?,
                            Iskonto4 = reader["ISKONTO4"] as double?,
                            Iskontom = reader["ISKONTOM"] as double?,
                            DepoKodu = reader["DEPOKODU"].ToString(),
                            HedefDepo = reader["HEDEFDEPO"].ToString(),
                            PlasiyerKodu = reader["PLASIYERKODU"].ToString(),
                            SiraNo = reader["SIRANO"] as int?,
                            Tipi = reader["TIPI"].ToString(),
                            GirisCikisTipi = reader["GIRISCIKISTIPI"].ToString(),
                            IadeFiyat = reader["IADEFIYAT"] as double?,
                            KdvOrani = reader["KDVORANI"] as double?,
                            KdvToplami = reader["KDVTOPLAMI"] as double?,
                            AraToplam = reader["ARATOPLAM"] as double?,
                            GenelToplam = reader["GENELTOPLAM"] as double?,
                            Aciklama = reader["ACIKLAMA"].ToString(),
                            IrsaliyeSeri = reader["IRSALIYESERI"].ToString(),
                            IrsaliyeNo = reader["IRSALIYENO"].ToString(),
                            IrsaliyeTarihi = reader["IRSALIYETARIHI"] as DateTime?,
                            DovizTipi = reader["DOVIZTIPI"].ToString(),
                            DovizKuru = reader["DOVIZKURU"] as double?,
                            DovizTutari = reader["DOVIZTUTARI"] as double?,
                            OzelKod = reader["OZELKOD"].ToString(),
                            MuhasebeKodu = reader["MUHASEBEKODU"].ToString(),
                            Iptal = reader["IPTAL"] as bool?,
                            Acik = reader["ACIK"] as bool?,
                            Aktarildi = reader["AKTARILDI"] as bool?,
                            Iskonto1Tutar = reader["ISKONTO1TUTAR"] as double?,
                            Iskonto2Tutar = reader["ISKONTO2TUTAR"] as double?,
                            Iskonto3Tutar = reader["ISKONTO3TUTAR"] as double?,
                            Iskonto4Tutar = reader["ISKONTO4TUTAR"] as double?,
                            IskontomTutar = reader["ISKONTOMTUTAR"] as double?,
                            IskontoToplami = reader["ISKONTOTOPLAMI"] as double?,
                            KayitZamani = reader["KAYITZAMANI"] as DateTime?,
                            GuncellemeZamani = reader["GUNCELLEMEZAMANI"] as DateTime?,
                            FaturalastiMi = reader["FATURALASTIMI"] as bool?,
                            MamulMu = reader["MAMULMU"] as bool?,
                            AnaStokKodu = reader["ANASTOKKODU"].ToString(),
                            UretimKontrol = reader["URETIMKONTROL"] as bool?,
                            AdsStokIptal = reader["ADSSTOKIPTAL"] as bool?,
                            KdvDahilMi = reader["KDVDAHILMI"] as bool?,
                            YazdirmaSayisi = reader["YAZDIRMASAYISI"] as int?,
                            EvrakTipi = reader["EVRAKTIPI"].ToString(),
                            NormalIade = reader["NORMALIADE"].ToString(),
                            Zaman = reader["ZAMAN"] as int?,
                            OdemeTipi = reader["ODEMETIPI"].ToString(),
                            MasaYazdir = reader["MASAYAZDIR"] as int?,
                            SevkMusteriKodu = reader["SEVKMUSTERIKODU"].ToString(),
                            TeslimMiktar = reader["TESLIMMIKTAR"] as double?,
                            SubeKodu = reader["SUBEKODU"].ToString(),
                            KampanyaStokKodu = reader["KAMPANYASTOKKODU"].ToString(),
                            KampanyaMiktar = reader["KAMPANYAMIKTAR"] as double?,
                            KampanyaBirimKodu = reader["KAMPANYABIRIMKODU"].ToString(),
                            Kod2 = reader["KOD2"].ToString(),
                            DovizKodu = reader["DOVIZKODU"].ToString(),
                            DovizliFiyat = reader["DOVIZLIFIYAT"] as double?,
                            KosulKodu = reader["KOSULKODU"].ToString(),
                            RenkAdi1 = reader["RENKADI1"].ToString(),
                            RenkMiktar1 = reader["RENKMIKTAR1"] as double?,
                            RenkAdi2 = reader["RENKADI2"].ToString(),
                            RenkMiktar2 = reader["RENKMIKTAR2"] as double?,
                            RenkAdi3 = reader["RENKADI3"].ToString(),
                            RenkMiktar3 = reader["RENKMIKTAR3"] as double?,
                            RenkAdi4 = reader["RENKADI4"].ToString(),
                            RenkMiktar4 = reader["RENKMIKTAR4"] as double?,
                            RenkAdi5 = reader["RENKADI5"].ToString(),
                            RenkMiktar5 = reader["RENKMIKTAR5"] as double?,
                            RenkAdi6 = reader["RENKADI6"].ToString(),
                            RenkMiktar6 = reader["RENKMIKTAR6"] as double?,
                            RenkAdi7 = reader["RENKADI7"].ToString(),
                            RenkMiktar7 = reader["RENKMIKTAR7"] as double?,
                            RenkAdi8 = reader["RENKADI8"].ToString(),
                            RenkMiktar8 = reader["RENKMIKTAR8"] as double?,
                            RenkAdi9 = reader["RENKADI9"].ToString(),
                            RenkMiktar9 = reader["RENKMIKTAR9"] as double?,
                            RenkAdi10 = reader["RENKADI10"].ToString(),
                            RenkMiktar10 = reader["RENKMIKTAR10"] as double?,
                            StokVade = reader["STOKVADE"] as int?,
                            KampanyaKodu = reader["KAMPANYAKODU"].ToString(),
                            IskontoKodu = reader["ISKONTOKODU"].ToString(),
                            OkumaMiktari = reader["OKUMAMIKTARI"] as double?,
                            KasaMiktari = reader["KASAMIKTARI"] as double?,
                            BireBir = reader["BIREBIR"] as int?,
                            Miktar2 = reader["MIKTAR2"] as double?,
                            BirimKodu2 = reader["BIRIMKODU2"].ToString(),
                            BirimMiktar2 = reader["BIRIMMIKTAR2"] as double?,
                            TakipNo = reader["TAKIPNO"].ToString(),
                            XzRaporu = reader["XZRAPORU"].ToString(),
                            KayitEden = reader["KAYITEDEN"].ToString(),
                            Guncelleyen = reader["GUNCELLEYEN"].ToString(),
                            OTV = reader["OTV"] as double?,
                            OTVToplami = reader["OTVTOPLAMI"] as double?,
                            DetayGuid = reader["DETAYGUID"].ToString(),
                            MasterGuid = reader["MASTERGUID"].ToString(),
                            AdresKodu = reader["ADRESKODU"].ToString(),
                            RezervMiktar = reader["REZERVEMIKTAR"] as double?,
                            DegisimMiktar = reader["DEGISIMMIKTAR"] as double?
                        };

                        // Rows are appended in the order the reader returns them. The query has no
                        // ORDER BY, so that order is whatever the server produces.
                        faturaDetayListesi.Add(detay);
                    }

                    // This return sits inside the connection's using block, so the reader and the
                    // command are disposed before the response is written.
                    return Ok(faturaDetayListesi);
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix and sent as the response
                // body with status 500.
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }

        #endregion


        /// <summary>
        /// Fatura detay satırını siler ve ilgili master tablolarını günceller.
        /// </summary>
        /// <param name="id">Silinecek kaydın ID'si.</param>
        /// <param name="kullaniciAdi">Kullanıcı adı.</param>
        /// <param name="lisansNumarasi">Lisans numarası.</param>
        /// <param name="sirketAdi">Şirket adı.</param>
        /// <returns>
        /// 200 OK: Silme ve güncelleme işlemleri başarılı.
        /// 401 Unauthorized: Kullanıcı doğrulaması başarısız.
        /// 404 Not Found: Silinecek kayıt bulunamadı.
        /// 500 Internal Server Error: Beklenmeyen bir hata oluştu.
        /// </returns>
        [HttpDelete("DeleteEvrakDetay")]
        public async Task<IActionResult> DeleteEvrakDetay(int id, string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            // Handles failures from any step up to the final Ok, including the deletes, the helper
            // calls and the count cast, and returns them as 500.
            try
            {
                // Authentication comes first, so a 401 is returned before the connection string is
                // read or any row is touched.
                var isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }
                var connectionString = GetSirketConnectionString(sirketAdi);

                // İlk olarak, silinecek detay satırını alalım
                string getIrsaliyeDetayQuery = "SELECT * FROM STOKHAR2 WHERE ID = @ID";
                // The model stays null unless the SELECT below finds a row. This null is the only
                // test for a missing ID.
                FaturaDetayModel faturaDetay = null;

                // islem is created before the connection, so it spans every statement on that
                // connection. Complete is reached only at the end, after all deletes and updates
                // have returned without throwing. The 404 return and any exception leave the block
                // without calling it.
                using (var islem = VeritabaniIslemi.Baslat())
                using (SqlConnection connection = new(connectionString))
                {
                    await connection.OpenAsync();

                    // Silinecek detayı al
                    using (SqlCommand getDetayCmd = new(getIrsaliyeDetayQuery, connection))
                    {
                        // The ID is the only filter, so this lookup ignores customer, type and
                        // document type.
                        getDetayCmd.Parameters.AddWithValue("@ID", id);
                        // The reader is disposed by its using block before the DELETE below runs.
                        // SqlConnection allows one open reader per connection unless multiple
                        // active result sets are enabled.
                        using (SqlDataReader reader = await getDetayCmd.ExecuteReaderAsync())
                        {
                            // Only the first row is read. If several rows shared an ID, only that
                            // first row's values would drive the master updates and the
                            // remaining-line check.
                            if (reader.Read())
                            {
                                // Only eight columns are captured. EvrakSeri, EvrakSira, Tipi and
                                // EvrakTipi key the count and master deletes below. The totals and
                                // MusteriKodu are not used in this method; they travel with the
                                // model into the two update helpers.
                                faturaDetay = new FaturaDetayModel
                                {
                                    EvrakSeri = reader["EVRAKSERI"].ToString(),
                                    EvrakSira = reader["EVRAKSIRA"] as long?,
                                    AraToplam = reader["ARATOPLAM"] as double?,
                                    KdvToplami = reader["KDVTOPLAMI"] as double?,
                                    GenelToplam = reader["GENELTOPLAM"] as double?,
                                    MusteriKodu = reader["MUSTERIKODU"].ToString(),
                                    Tipi = reader["TIPI"].ToString(),
                                    EvrakTipi = reader["EVRAKTIPI"].ToString(),
                                };
                            }
                        }
                    }

                    // The row is read before deletion because its header values are lost once the
                    // DELETE runs.
                    if (faturaDetay == null)
                    {
                        // This returns before any delete and without calling Complete, so nothing
                        // in the database has changed.
                        return NotFound("Silinecek kayıt bulunamadı.");
                    }

                    // Detay satırını sil
                    string deleteIrsaliyeDetayQuery = "DELETE FROM STOKHAR2 WHERE ID = @ID";
                    // The delete targets the single ID. Its affected-row count is not checked,
                    // since the SELECT above has already confirmed that the row exists.
                    using (SqlCommand deleteDetayCmd = new(deleteIrsaliyeDetayQuery, connection))
                    {
                        deleteDetayCmd.Parameters.AddWithValue("@ID", id);
                        // This runs before the two master-update helpers below. They receive the
                        // model captured before the delete, not a fresh read of the deleted row.
                        await deleteDetayCmd.ExecuteNonQueryAsync();
                    }

                    // IrsaliyeMaster güncelle
                    await UpdateEvrakMasterByEvrakDetayaGoreAsync(connection, faturaDetay);

                    // FaturaMaster güncelle
                    await UpdateEvrakFaturaMasterByEvrakDetayaGoreAsync(connection, faturaDetay);

                    // İlgili EvrakSeri ve EvrakSira için başka kayıt kaldı mı?
                    string checkRemainingIrsaliyeDetayQuery = "SELECT COUNT(*) FROM STOKHAR2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI=@AlisSatisTipi and EVRAKTIPI=@EvrakTipi";
                    // The count of lines still belonging to the same document decides whether the
                    // document's header rows are deleted.
                    int remainingRows = 0;

                    // A document is identified here by series, sequence, type and document type,
                    // without the customer code. Lines of other customers that share those four
                    // values count as remaining.
                    using (SqlCommand checkCmd = new(checkRemainingIrsaliyeDetayQuery, connection))
                    {
                        checkCmd.Parameters.AddWithValue("@EvrakSeri", faturaDetay.EvrakSeri);
                        checkCmd.Parameters.AddWithValue("@EvrakSira", faturaDetay.EvrakSira);
                        checkCmd.Parameters.AddWithValue("@AlisSatisTipi", faturaDetay.Tipi);
                        checkCmd.Parameters.AddWithValue("@EvrakTipi", faturaDetay.EvrakTipi);
                        // COUNT(*) returns an SQL int, so the boxed scalar casts directly to int.
                        // For example, if a document had 3 lines and one is deleted, the count is
                        // 2 and all three header deletes below are skipped. When the last line is
                        // deleted, the count is 0 and all three run.
                        remainingRows = (int)await checkCmd.ExecuteScalarAsync();
                    }

                    // Eğer kalan kayıt yoksa hem IrsaliyeMaster hem de FaturaMaster'ı sil
                    if (remainingRows == 0)
                    {
                        // IrsaliyeMaster sil
                        string deleteIrsaliyeMasterQuery = "DELETE FROM IRSALIYEMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira  AND TIPI=@AlisSatisTipi and EVRAKTIPI=@EvrakTipi";
                        // The irsaliye master row is deleted on the same four keys used by the
                        // count query.
                        using (SqlCommand deleteMasterCmd = new(deleteIrsaliyeMasterQuery, connection))
                        {
                            deleteMasterCmd.Parameters.AddWithValue("@EvrakSeri", faturaDetay.EvrakSeri);
                            deleteMasterCmd.Parameters.AddWithValue("@EvrakSira", faturaDetay.EvrakSira);
                            deleteMasterCmd.Parameters.AddWithValue("@AlisSatisTipi", faturaDetay.Tipi);
                            deleteMasterCmd.Parameters.AddWithValue("@EvrakTipi", faturaDetay.EvrakTipi);
                            await deleteMasterCmd.ExecuteNonQueryAsync();
                        }
                    }
                    // This block tests the same remainingRows value, so the FATURAMASTER2 delete
                    // always goes with the IRSALIYEMASTER2 delete above. The two are never done
                    // one without the other.
                    if (remainingRows == 0)
                    {
                        // FaturaMaster sil
                        string deleteFaturaMasterQuery = "DELETE FROM FATURAMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira  AND TIPI=@AlisSatisTipi and EVRAKTIPI=@EvrakTipi";
                        // The invoice master row is removed using the same series, sequence, type
                        // and document type values captured from the deleted line.
                        using (SqlCommand deleteFaturaCmd = new(deleteFaturaMasterQuery, connection))
                        {
                            deleteFaturaCmd.Parameters.AddWithValue("@EvrakSeri", faturaDetay.EvrakSeri);
                            deleteFaturaCmd.Parameters.AddWithValue("@EvrakSira", faturaDetay.EvrakSira);
                            deleteFaturaCmd.Parameters.AddWithValue("@AlisSatisTipi", faturaDetay.Tipi);
                            deleteFaturaCmd.Parameters.AddWithValue("@EvrakTipi", faturaDetay.EvrakTipi);
                            await deleteFaturaCmd.ExecuteNonQueryAsync();
                        }
                    }

                    // The account movement rows go last, only after both master deletes have
                    // completed without throwing.
                    if (remainingRows == 0)
                    {
                        // CARIHAREKETLER sil
                        string deleteCariHareketlerQuery = "DELETE FROM CARIHAREKETLER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRANO = @EvrakSira and EVRAKTIPI=@EvrakTipi";
                        // This table is matched on EVRAKSIRANO instead of EVRAKSIRA and has no
                        // TIPI condition. Movements are selected by series, sequence and document
                        // type only.
                        using (SqlCommand deleteCariHareketlerCmd = new(deleteCariHareketlerQuery, connection))
                        {
                            deleteCariHareketlerCmd.Parameters.AddWithValue("@EvrakSeri", faturaDetay.EvrakSeri);
                            deleteCariHareketlerCmd.Parameters.AddWithValue("@EvrakSira", faturaDetay.EvrakSira);
                            deleteCariHareketlerCmd.Parameters.AddWithValue("@AlisSatisTipi", faturaDetay.Tipi);
                            deleteCariHareketlerCmd.Parameters.AddWithValue("@EvrakTipi", faturaDetay.EvrakTipi);
                            await deleteCariHareketlerCmd.ExecuteNonQueryAsync();
                        }
                    }
                    // This is reached only when every statement above has finished without an
                    // exception. An error from any step skips this call.
                    islem.Complete();
                    // The same 200 message is returned whether or not the header rows were
                    // deleted. The caller cannot tell from the response whether the document is
                    // now empty.
                    return Ok("Irsaliye Detay ve Master güncellemeleri başarıyla tamamlandı.");
                }
            }
            catch (Exception ex)
            {
                // The exception message is appended to a fixed prefix and returned with status
                // 500, as in the GET endpoint.
                return StatusCode(500, "Sunucu hatası: " + ex.Message);
            }
        }
    }
}
