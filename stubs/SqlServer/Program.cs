// Stand-in for Microsoft SQL Server: starts the TDS server over SQLite.
// Usage: dotnet run --project stubs/SqlServer -- [port] [--data folder] [--database NAME=script.sql,more.sql]...
// Each database is the SQLite file folder/NAME.db; --database creates it from its scripts when the file does not exist yet.
using SqlServerStandIn;

int port = 14330;
string veri = "data";
var veritabanlari = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--data") veri = args[++i];
    else if (args[i] == "--database") veritabanlari.Add(args[++i]);
    else port = int.Parse(args[i]);
}

using var sunucu = new TdsServer(veri);
foreach (var tanim in veritabanlari)
{
    var parcalar = tanim.Split('=', 2);
    sunucu.VeritabaniOlustur(parcalar[0], parcalar[1].Split(','));
}
sunucu.Baslat(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{sunucu.Port}, data in {Path.GetFullPath(veri)}");
await Task.Delay(Timeout.Infinite);
