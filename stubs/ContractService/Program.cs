// Stand-in for the contract service that e-contract signing fetches contracts from and sends them back to.
// It serves <folder>/<Id>.pdf and keeps each signed contract it is sent as <folder>/<Id>.signed.pdf.
// Run: dotnet run --project stubs/ContractService -- --urls http://127.0.0.1:5080 --folder <folder>
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var app = WebApplication.Create(args);
var folder = Path.GetFullPath(app.Configuration["folder"] ?? ".");
string PdfPath(EContract contract, string suffix) => Path.Combine(folder, contract.Id.ToString("G29") + suffix);
async Task<string> ReadBody(HttpRequest request) => await new StreamReader(request.Body).ReadToEndAsync();

app.MapPost("/api/services/app/FileUploads/GetFileById", async (HttpRequest request) =>
{
    var file = PdfPath(JsonConvert.DeserializeObject<SignJson>(await ReadBody(request)).PdfDatas[0], ".pdf");
    return File.Exists(file)
        ? Results.Text(JsonConvert.SerializeObject(new ResultData { Result = Convert.ToBase64String(File.ReadAllBytes(file)) }), "application/json")
        : Results.NotFound();
});

app.MapPost("/api/services/app/FileUploads/UpdateContent", async (HttpRequest request) =>
{
    var data = JObject.Parse(await ReadBody(request))["data"].Value<string>();
    var signed = JsonConvert.DeserializeObject<SignJson>(data.DecompressString().Base64Decode()).PdfDatas.Where(c => c.PdfData != null).ToList();
    signed.ForEach(contract => File.WriteAllBytes(PdfPath(contract, ".signed.pdf"), contract.PdfData));
    var kept = string.Join(", ", signed.Select(contract => Path.GetFileName(PdfPath(contract, ".signed.pdf"))));
    return Results.Text(JsonConvert.SerializeObject(new ResultGetData { Result = new Notify("success", "Contracts kept", kept) }), "application/json");
});

app.Logger.LogInformation("Serving contracts from {folder}", folder);
app.Run();
