// A plain stand-in for the elevated helper NorvinexElev.exe, which is not in this repository. It
// speaks VelvaRio's pipe protocol and answers from its own up/down state; it brings no tunnel up.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace NorvinexElev;

static class Program
{
    // args: the pipe name, then the user's SID, which a helper without a tunnel has no use for.
    static void Main(string[] args)
    {
        using var server = new NamedPipeServerStream(args[0], PipeDirection.InOut, 1);
        server.WaitForConnection();
        using var reader = new StreamReader(server, Encoding.UTF8);
        using var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
        var up = false;
        string? line;
        // The pipe closing ends the loop, and so the helper.
        while ((line = reader.ReadLine()) != null)
        {
            using var doc = JsonDocument.Parse(line);
            switch (doc.RootElement.GetProperty("Op").GetString())
            {
                case "up":
                    writer.WriteLine(up ? """{"t":"start-err"}""" : """{"t":"line","s":"tunnel up"}""");
                    up = true;
                    break;
                case "down":
                    if (up) writer.WriteLine("""{"t":"cexit","code":0}""");
                    writer.WriteLine(up ? """{"t":"downdone","ok":true}""" : """{"t":"downdone","ok":false}""");
                    up = false;
                    break;
                case "quit":
                    return;
            }
        }
    }
}
