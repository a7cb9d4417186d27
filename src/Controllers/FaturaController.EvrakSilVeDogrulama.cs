/*
 * Deletes one document's rows across five tables in a company database, after checking the
 * caller's credentials against that same database. It also turns a DataTable into a list of
 * dictionaries. DeleteEvrak calls AuthenticateUser first, then runs five parameterized DELETE
 * statements on one open connection inside a VeritabaniIslemi block, and calls Complete only after
 * the last statement returns. Both methods resolve their database from sirketAdi through
 * GetSirketConnectionString. Any exception, including one raised during authentication, becomes a
 * 500 response that carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using DorraTor.Helpers;

namespace DorraTor.Controllers
{
    public partial class FaturaController : ControllerBase
    {
        [HttpDelete("DeleteEvrak")]
        public async Task<IActionResult> DeleteEvrak(
            string kullaniciAdi,
            string lisansNumarasi,
            string sirketAdi,
            string evrakSeri,
            long evrakSira,
            string alisSatisTipi,
            string evrakTipi,
            string normalIade
            )
        {
            try
            {
                var isAuthenticated = await AuthenticateUser(kullaniciAdi, lisansNumarasi, sirketAdi);
                if (!isAuthenticated)
                {
                    return Unauthorized("Kullanıcı doğrulaması başarısız.");
                }

                string connectionString = GetSirketConnectionString(sirketAdi);

                // The five filters differ. The current-account query matches EVRAKSIRANO and has
                // no TIPI test. The description query matches only series, number and TIPI, so it
                // also removes description rows with any EVRAKTIPI or NORMALIADE that share that
                // series and number.
                string deleteIrsaliyeDetayQuery = @"DELETE FROM STOKHAR2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteIrsaliyeMasterQuery = @"DELETE FROM IRSALIYEMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteIrsaliyeFaturaMasterQuery = @"DELETE FROM FATURAMASTER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteIrsaliyeCariHareketMasterQuery = @"DELETE FROM CARIHAREKETLER2 WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRANO = @EvrakSira AND EVRAKTIPI = @EvrakTipi AND NORMALIADE = @NormalIade";
                string deleteIrsaliyeAciklamaQuery = @"DELETE FROM FATURAACIKLAMALARI WHERE EVRAKSERI = @EvrakSeri AND EVRAKSIRA = @EvrakSira AND TIPI = @AlisSatisTipi";


                // The connection is created and opened inside the VeritabaniIslemi block. An
                // exception from any DELETE jumps straight to the catch, so Complete is reached
                // only when all five statements finish without throwing.
                using (var islem = VeritabaniIslemi.Baslat())
                using (var connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();

                    // Detail rows are removed first, then the waybill master, the invoice master,
                    // the current-account movements and the descriptions. Row counts from
                    // ExecuteNonQueryAsync are discarded, so a key that matches no rows still ends
                    // in the success response.
                    using (var deleteCmd = new SqlCommand(deleteIrsaliyeDetayQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    using (var deleteCmd = new SqlCommand(deleteIrsaliyeMasterQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    using (var deleteCmd = new SqlCommand(deleteIrsaliyeFaturaMasterQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    // This command binds no @AlisSatisTipi because its query has no TIPI
                    // condition.
                    using (var deleteCmd = new SqlCommand(deleteIrsaliyeCariHareketMasterQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@EvrakTipi", evrakTipi);
                        deleteCmd.Parameters.AddWithValue("@NormalIade", normalIade);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }

                    // Only three parameters are bound here, matching the three placeholders in the
                    // description query.
                    using (var deleteCmd = new SqlCommand(deleteIrsaliyeAciklamaQuery, connection))
                    {
                        deleteCmd.Parameters.AddWithValue("@EvrakSeri", evrakSeri);
                        deleteCmd.Parameters.AddWithValue("@EvrakSira", evrakSira);
                        deleteCmd.Parameters.AddWithValue("@AlisSatisTipi", alisSatisTipi);

                        await deleteCmd.ExecuteNonQueryAsync();
                    }
                    islem.Complete();
                }

                return Ok("Irsaliye başarıyla silindi.");
            }
            catch (Exception ex)
            {
                // The raw exception message is returned to the client, for example a SqlException
                // text when a statement fails.
                return StatusCode(500, $"Sunucu hatası: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true when at least one active row in PLASIYERLER matches both the code and the
        /// licence number. The check runs against the database chosen by sirketAdi, so an unknown
        /// company fails here first.
        /// </summary>
        private async Task<bool> AuthenticateUser(string kullaniciAdi, string lisansNumarasi, string sirketAdi)
        {
            string query = "SELECT COUNT(*) FROM PLASIYERLER WHERE PLASIYERKODU = @KullaniciAdi AND LISANSNUMARASI = @LisansNumarasi AND AKTIF = 1"; // Kullanıcı doğrulama sorgusu

            // Bağlantı cümlesini dinamik olarak oluştur
            string connectionString = GetSirketConnectionString(sirketAdi);

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@KullaniciAdi", kullaniciAdi);
                    cmd.Parameters.AddWithValue("@LisansNumarasi", lisansNumarasi);
                    await conn.OpenAsync();
                    // COUNT(*) always yields a single int, so the cast holds even when nothing
                    // matches, in which case count is 0 and the result is false. Two duplicate
                    // active rows give 2, which still passes the check.
                    int count = (int)await cmd.ExecuteScalarAsync();

                    return count > 0;
                }
            }
        }

        /// <summary>
        /// Builds one dictionary per row, keyed by column name, in row order. An empty table gives
        /// an empty list. Database nulls stay as DBNull.Value rather than becoming null.
        /// </summary>
        private List<Dictionary<string, object>> DataTableToList(DataTable table)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (DataRow row in table.Rows)
            {
                var dict = new Dictionary<string, object>();
                foreach (DataColumn col in table.Columns)
                {
                    // The indexer assignment overwrites rather than throws, so a repeated key
                    // keeps the later value. DataTable column names are unique, so this does not
                    // happen in practice.
                    dict[col.ColumnName] = row[col];
                }
                list.Add(dict);
            }
            return list;
        }
    }
}
