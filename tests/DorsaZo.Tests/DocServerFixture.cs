using System;

namespace DorsaZo.Tests
{
    /// <summary>A stand-in document server on a free port of 127.0.0.1 for the tests of one class.</summary>
    public class DocServerFixture : IDisposable
    {
        public readonly DocServer.Server Server = new DocServer.Server(DocServer.Server.FreePort(), "admin", "secret");

        public DocServerFixture() { Server.Start(); }

        public string Login => "login " + Server.BaseUrl + " admin secret\n";

        public void Dispose() { Server.Stop(); }
    }
}
