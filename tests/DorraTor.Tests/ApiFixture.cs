/*
 * Starts the TDS server in a new temporary folder and builds its TEST database from db/schema.sql,
 * found by walking up from the test binaries, and from the testdata.sql beside them. It then
 * starts the web application with its MOBILTEG connection string pointed at that server. Tests
 * call the API through Istemci and check the database directly with Sql over BaglantiCumlesi.
 * Dispose stops the client, the application and the server, empties SqlClient's connection pools
 * and removes the folder, ignoring an IOException there.
 */
using System.Data.SqlClient;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using SqlServerStandIn;

namespace DorraTor.Tests
{
    /// <summary>The SQL Server stand-in on a free loopback port with a company database "TEST" (db/schema.sql and testdata.sql), and the API pointed at it.</summary>
    public sealed class ApiFixture : IDisposable
    {
        public const string Kimlik = "kullaniciAdi=T01&lisansNumarasi=LIS-T01&sirketAdi=TEST";
        readonly string _klasor = Directory.CreateTempSubdirectory("dorrator-").FullName;
        readonly TdsServer _sunucu;
        readonly WebApplicationFactory<Program> _fabrika;
        public HttpClient Istemci { get; }
        public string BaglantiCumlesi { get; }

        public ApiFixture()
        {
            _sunucu = new TdsServer(_klasor);
            string kok = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(kok, "db", "schema.sql"))) kok = Path.GetDirectoryName(kok)!;
            _sunucu.VeritabaniOlustur("TEST", Path.Combine(kok, "db", "schema.sql"), Path.Combine(AppContext.BaseDirectory, "testdata.sql"));
            // Port 0 lets the operating system choose a free port, which Port reads back after
            // Start, so Baglanti can only be built after this call.
            _sunucu.Baslat(0);
            string Baglanti(string ad) => $"Data Source=127.0.0.1,{_sunucu.Port};Initial Catalog={ad};User ID=sa;Password=test";
            BaglantiCumlesi = Baglanti("TEST");
            _fabrika = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ConnectionStrings:MOBILTEG"] = Baglanti("MOBILTEG"),
            })));
            Istemci = _fabrika.CreateClient();
        }

        /// <summary>Runs SQL on the test database through SqlClient and gives the first column of the first row.</summary>
        public object? Sql(string sql)
        {
            using var conn = new SqlConnection(BaglantiCumlesi);
            conn.Open();
            using var cmd = new SqlCommand(sql, conn);
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }

        public async Task<JsonElement> Json(HttpResponseMessage cevap)
        {
            string metin = await cevap.Content.ReadAsStringAsync();
            // A status other than success fails the test with the code and the body, for example
            // "500: …", before any JSON is parsed.
            Assert.True(cevap.IsSuccessStatusCode, $"{(int)cevap.StatusCode}: {metin}");
            return JsonDocument.Parse(metin).RootElement;
        }

        public async Task<JsonElement> Get(string yol) => await Json(await Istemci.GetAsync(yol));

        public async Task<JsonElement> Post(string yol, object govde) => await Json(await Istemci.PostAsJsonAsync(yol, govde));

        public void Dispose()
        {
            Istemci.Dispose();
            _fabrika.Dispose();
            _sunucu.Dispose();
            SqlConnection.ClearAllPools();
            try { Directory.Delete(_klasor, true); } catch (IOException) { }
        }
    }
}
