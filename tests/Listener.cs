// Answers one HTTP request on 127.0.0.1 with the given body, and keeps the body it was sent.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

public class Listener
{
    public string Address;
    public Task<string> Received;
    private HttpListener m_listener = new HttpListener();

    public Listener(string answer)
    {
        // Port 0 lets the system choose a free port, which is read and then released so
        // HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        m_listener.Prefixes.Add(Address);
        m_listener.Start();
        // Not awaited, so the constructor returns while the listener waits for its one request.
        Received = Answer(answer);
    }

    private async Task<string> Answer(string answer)
    {
        HttpListenerContext context = await m_listener.GetContextAsync();
        string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        byte[] bytes = Encoding.UTF8.GetBytes(answer);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        // Stopped after one answer, so a second request to this address is not served.
        m_listener.Stop();
        return body;
    }
}
