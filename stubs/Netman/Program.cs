// Stand-in for netman on a target machine, for trying the broadcast proxy on one computer.
// Usage: dotnet run --project stubs/Netman -- <address> <version>
// It answers "version" with its version and any other request with a reply naming itself.
using System.Net;
using System.Net.Sockets;
using System.Text;

var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.2");
var version = args.Length > 1 ? args[1] : "1.0.0";
using var client = new UdpClient(new IPEndPoint(address, 23232));
Console.WriteLine($"netman {version} listens on {address}:23232");

while (true)
{
    var received = await client.ReceiveAsync();
    var request = Encoding.ASCII.GetString(received.Buffer);
    var answer = request == "version" ? version : $"netman {version} at {address}: {request}";
    var data = Encoding.ASCII.GetBytes(answer);
    await client.SendAsync(data, data.Length, received.RemoteEndPoint);
    Console.WriteLine($"{received.RemoteEndPoint}: '{request}' -> '{answer}'");
}
