// The example host: loads one datasource of the plug-in assembly through IDatasource and runs its
// jobs, as the host program does.
//   Example <ZohoCrmSimpleDatasource|ZohoCrm2SimpleDatasource> <settings.json> [portion]
//     initializes with the settings, then reads every record and prints each as a line of JSON;
//   Example <ZohoCrmSimpleDatasource|ZohoCrm2SimpleDatasource> <getinfo-request.json>
//     prints the GetInfo answer (a file whose JSON holds "Resource" is taken as a GetInfo request).
// The log and the progress go to stderr. Exceptions of the datasource end the run.
using System.Reflection;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Example <ZohoCrmSimpleDatasource|ZohoCrm2SimpleDatasource> <settings.json|getinfo-request.json> [portion]");
    return 2;
}

var type = Assembly.Load("BravaLor.Datasources.Zoho.RUS2015").GetTypes().Single(t => t.Name == args[0]);
var datasource = (IDatasource)Activator.CreateInstance(type);
datasource.OnLog += (sender, e) => Console.Error.WriteLine($"[{e.LogLevel}] {e.Message}");
datasource.OnProgressInfo += (sender, e) => Console.Error.WriteLine($"[Progress] {e.Message}: {e.Progress} of {e.TotalRecords?.ToString() ?? "?"}");

var json = File.ReadAllText(args[1]);
if (JObject.Parse(json).ContainsKey("Resource"))
{
    Console.WriteLine(JsonConvert.SerializeObject(datasource.GetInfo(json)));
    return 0;
}

var portion = args.Length > 2 ? int.Parse(args[2]) : 100;
Console.WriteLine($"Settings: {datasource.Initialize(json, true)}");
Console.WriteLine($"Fields: {JsonConvert.SerializeObject(datasource.AutoCreateFields())}");
Console.WriteLine($"Total records: {datasource.GetTotalRecords()}");
datasource.PrepareForRead();
while (!datasource.FinishedReading)
{
    foreach (var record in datasource.ReadNextData(portion))
        Console.WriteLine(JsonConvert.SerializeObject(record));
}
datasource.FinalizeDatasource();
return 0;
