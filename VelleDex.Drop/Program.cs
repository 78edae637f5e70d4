// Drop on its own: pair a phone, offer it files and texts, and answer LocalSend offers on the console.
// Settings: --address (the IPv4 address to bind, 127.0.0.1 by default), --port (the browser port, 53318),
// --localsend-port (53317), --localsend (off when the machine already has a working LocalSend; on by default)
// and --folder (the receive folder, ~/Downloads/Drop, created when missing).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelleDex.Core;
using VelleDex.Drop;

var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
var address = IPAddress.Parse(settings["address"] ?? "127.0.0.1");
var browserPort = int.Parse(settings["port"] ?? "53318");
var localSendPort = int.Parse(settings["localsend-port"] ?? "53317");
var localSend = settings["localsend"] != "off";
var folder = Path.GetFullPath(settings["folder"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Drop"));
Directory.CreateDirectory(folder);

// LocalSend peers know this PC by the SHA-256 of its certificate, which Self gives as the fingerprint.
using var key = RSA.Create(2048);
using var created = new CertificateRequest($"CN={Environment.MachineName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
// Windows (Schannel) refuses the ephemeral key of a freshly made certificate for a server, so the
// served one is loaded back from its own PKCS#12 export.
using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);

var pairing = new DropPairing();
var offers = new DropOffers();
// The LocalSend offer waiting for a y or n; the next typed line answers it.
TaskCompletionSource<bool>? question = null;

var context = new DropContext
{
    Pairing = pairing,
    Offers = offers,
    Receive = new LocalSendReceive(),
    ReceiveFolder = () => folder,
    Self = new LocalSendInfo(Environment.MachineName, "2.1", null, "desktop", certificate.GetCertHashString(HashAlgorithmName.SHA256),
        localSendPort, "https", false, true),
    ReceivedAsync = item =>
    {
        Console.WriteLine(item.Kind == DropItemKind.Text
            ? $"Text from {item.From}: {item.Text}"
            : $"File from {item.From}: {item.Name}, {item.Size} bytes, stored at {item.Path}");
        return ValueTask.CompletedTask;
    },
    AcceptAsync = async (sender, files, ip, cancellation) =>
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var withdrawn = cancellation.Register(() => answer.TrySetCanceled());
        question = answer;
        Console.WriteLine($"{sender.Alias} ({ip}) wants to send {string.Join(", ", files.Select(f => $"{f.FileName} ({f.Size} bytes)"))}. Accept? [y/n]");
        try
        {
            return await answer.Task;
        }
        finally
        {
            question = null;
        }
    },
};

DropHost host;
try
{
    host = await DropHost.StartAsync(new DropHostOptions([address], browserPort, localSendPort, certificate, localSend), context);
}
catch (Exception failure)
{
    Console.Error.WriteLine($"Drop could not start: {failure.Message}");
    return 1;
}

Console.WriteLine($"Drop is running; received files go to {folder}.");
if (localSend) Console.WriteLine($"LocalSend senders can reach https://{address}:{localSendPort}.");
Pair();
Console.WriteLine("Commands: pair, offer PATH, text WORDS, quit.");

while (Console.ReadLine() is { } line)
{
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1].Trim() : "";
    if (question is { } asked)
    {
        if (words[0].ToLowerInvariant() is var reply and ("y" or "n")) asked.TrySetResult(reply == "y");
        else Console.WriteLine("Answer y or n.");
    }
    else if (words[0] == "pair") Pair();
    else if (words[0] == "offer" && !File.Exists(rest)) Console.WriteLine($"There is no file at '{rest}'.");
    else if (words[0] == "offer") Offer(phone => offers.OfferFile(phone.Id, rest), Path.GetFileName(rest));
    else if (words[0] == "text") Offer(phone => offers.OfferText(phone.Id, rest), "the text");
    else if (words[0] == "quit") break;
    else Console.WriteLine("Commands: pair, offer PATH, text WORDS, quit.");
}

await host.DisposeAsync();
return 0;

void Pair() => Console.WriteLine($"To pair a phone, open http://{address}:{browserPort}/p/{pairing.IssueCode()} in its browser.");

void Offer(Action<DropDevice> add, string what)
{
    var phones = pairing.Devices;
    if (phones.Count == 0)
    {
        Console.WriteLine("No phone is paired yet; type pair for an address.");
        return;
    }
    foreach (var phone in phones) add(phone);
    Console.WriteLine($"Offered {what} to {string.Join(", ", phones.Select(p => p.Name))}.");
}
