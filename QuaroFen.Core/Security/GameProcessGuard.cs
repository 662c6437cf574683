/*
 * Launches the game inside a Windows job object and runs a loopback relay that forwards a local
 * client's traffic to a remote guard server over mutually authenticated TLS, but only when the
 * client socket belongs to a process in that job. GuardedGameJob places each started process in
 * its job, and maps a local TCP connection to its owning process through the system TCP table.
 * GuardRelay validates its options, loads a client certificate and accepts local clients. For each
 * one it checks job ownership, runs the injected verification, obtains a permit token, logs in
 * with that token on a second server connection, then copies bytes both ways.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace QuaroFen.Core.Security;
/// <summary>
/// Owns one unnamed job object for its lifetime; Dispose closes the job handle, and processes
/// started through Start are recognised later by membership in it.
/// </summary>
public sealed class GuardedGameJob:IDisposable
{
    private readonly SafeFileHandle _job;
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern SafeFileHandle CreateJobObjectW(nint attributes,string name);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] private static extern bool CreateProcessW(string application,string? commandLine,nint processAttributes,nint threadAttributes,bool inheritHandles,uint flags,nint environment,string directory,ref StartupInfo startup,out ProcessInfo process);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool AssignProcessToJobObject(SafeFileHandle job,nint process);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern bool IsProcessInJob(SafeFileHandle process,SafeFileHandle job,out bool result);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern SafeFileHandle OpenProcess(uint access,bool inherit,int id);
    [DllImport("kernel32.dll",SetLastError=true)] private static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(nint process,uint exit);
    [DllImport("iphlpapi.dll")] private static extern uint GetExtendedTcpTable(nint table,ref int size,bool order,int family,int tableClass,uint reserved);
    /// <summary>
    /// Refuses non-Windows platforms before any native call; the job gets default security, and an
    /// invalid handle raises the last Win32 error.
    /// </summary>
    public GuardedGameJob(){ if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException(); _job=CreateJobObjectW(nint.Zero,null!); if(_job.IsInvalid)throw new Win32Exception(); }
    public int Start(string executable,string workingDirectory)
    {
        // The executable goes through PathGuard.EnsureNotReparse before anything is allocated, so
        // a throw there leaves no process or memory behind.
        PathGuard.EnsureNotReparse(executable);
        var startup=new StartupInfo{cb=Marshal.SizeOf<StartupInfo>()};
        // The environment block is copied as UTF-16 to unmanaged memory and freed in the finally
        // as soon as CreateProcessW returns, whether or not creation succeeded.
        nint env=Marshal.StringToHGlobalUni(BuildEnvironmentBlock());
        bool ok; ProcessInfo pi;
        // Handles are not inherited and the flags value is passed as is; the main thread is
        // resumed only after the process has joined the job, below.
        try { ok=CreateProcessW(executable,null,nint.Zero,nint.Zero,false,0x0800_0404,env,workingDirectory,ref startup,out pi); }
        finally { Marshal.FreeHGlobal(env); }
        if(!ok)throw new Win32Exception();
        try {
            // The error code is captured before TerminateProcess so that call cannot overwrite it;
            // a process that cannot join the job is killed rather than left running outside it.
            if(!AssignProcessToJobObject(_job,pi.hProcess)){ var c=Marshal.GetLastWin32Error(); TerminateProcess(pi.hProcess,1); throw new Win32Exception(c); }
            // ResumeThread reports failure as uint.MaxValue; the same capture-then-terminate order
            // applies.
            if(ResumeThread(pi.hThread)==uint.MaxValue){ var c=Marshal.GetLastWin32Error(); TerminateProcess(pi.hProcess,1); throw new Win32Exception(c); }
            // checked throws OverflowException for an id above int.MaxValue instead of returning a
            // negative one. The finally closes both handles on success and failure; only these
            // handles are closed, not the process.
            return checked((int)pi.dwProcessId);
        }
        finally { CloseHandle(pi.hThread); CloseHandle(pi.hProcess); }
    }
    /// <summary>
    /// Returns true only when an IPv4 TCP row has local port clientPort, remote port listenerPort,
    /// loopback addresses on both ends, and an owning process inside this job; any API failure or
    /// implausible table gives false.
    /// </summary>
    public bool OwnsLoopbackConnection(int clientPort,int listenerPort)
    {
        // The first call passes no buffer only to learn the required size; zero or more than 16
        // MiB is refused. If the table grows between the two calls, the second call fails and the
        // method returns false.
        int size=0; GetExtendedTcpTable(nint.Zero,ref size,false,2,5,0); if(size<=0||size>16*1024*1024)return false;
        nint table=Marshal.AllocHGlobal(size);
        try
        {
            if(GetExtendedTcpTable(table,ref size,false,2,5,0)!=0)return false;
            // The buffer holds a 4-byte row count followed by 24-byte rows; e.g. count 3 needs
            // 4+3*24=76 bytes, so a count that would read past the buffer is rejected.
            var count=Marshal.ReadInt32(table); if(count<0||4L+count*24L>size)return false;
            for(int i=0;i<count;i++)
            {
                var row=nint.Add(table,4+i*24);
                // Each row is read with addresses at offsets 4 and 12, ports at 8 and 16 and the
                // owning process id at 20. Ports sit in network byte order in the low 16 bits and
                // are swapped: stored bytes 2F 4A give port 0x2F4A = 12106.
                var local=(ushort)IPAddress.NetworkToHostOrder(Marshal.ReadInt16(row,8));
                var remote=(ushort)IPAddress.NetworkToHostOrder(Marshal.ReadInt16(row,16));
                if(local!=clientPort||remote!=listenerPort)continue;
                var localIp=new IPAddress(unchecked((uint)Marshal.ReadInt32(row,4))); var remoteIp=new IPAddress(unchecked((uint)Marshal.ReadInt32(row,12)));
                if(!IPAddress.IsLoopback(localIp)||!IPAddress.IsLoopback(remoteIp))continue;
                // If the process cannot be opened or the job query fails, that row is skipped and
                // the scan goes on.
                using var process=OpenProcess(0x1000,false,Marshal.ReadInt32(row,20));
                if(!process.IsInvalid&&IsProcessInJob(process,_job,out var inside)&&inside)return true;
            }
            return false;
        }
        finally { Marshal.FreeHGlobal(table); }
    }
    /// <summary>
    /// Copies the current environment keyed case-insensitively, so names differing only in case
    /// collapse into one entry, and forces __COMPAT_LAYER to RunAsInvoker, replacing any inherited
    /// value.
    /// </summary>
    private static string BuildEnvironmentBlock() {
        var values=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(System.Collections.DictionaryEntry item in Environment.GetEnvironmentVariables()) values[(string)item.Key]=(string?)item.Value??"";
        values["__COMPAT_LAYER"]="RunAsInvoker";
        // Each entry is written as name=value plus a NUL, a null value becoming empty, and one
        // extra NUL ends the block.
        var builder=new StringBuilder(); foreach(var item in values) builder.Append(item.Key).Append('=').Append(item.Value).Append('\0');
        builder.Append('\0'); return builder.ToString();
    }
    public void Dispose()=>_job.Dispose();
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo{public nint hProcess;public nint hThread;public uint dwProcessId;public uint dwThreadId;}
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct StartupInfo{public int cb;public string? reserved,desktop,title;public int x,y,xSize,ySize,xCount,yCount,fill,flags;public short show,reservedSize;public nint reservedPointer,stdin,stdout,stderr;}
}

/// <summary>
/// Plain settings; GuardRelay's constructor checks Host, Port, LocalPort and the hash fields, and
/// chooses between a test certificate file and a store thumbprint.
/// </summary>
public sealed class GuardRelayOptions
{
    public bool Enabled { get; set; } public string Host { get; set; } = ""; public int Port { get; set; } = 2443;
    public int LocalPort { get; set; } = 12106; public string CertificateSha256 { get; set; } = ""; public string ApprovedManifestSha256 { get; set; } = "";
    public string ClientCertificateThumbprint { get; set; } = ""; public string ManifestSigningPublicKeyPem { get; set; } = "";
    public string TestClientCertificatePath { get; set; } = ""; public string TestClientCertificatePasswordFile { get; set; } = "";
    public int EnrollPort { get; set; }
}
public sealed class GuardRelay:IDisposable
{
    private readonly GuardRelayOptions _options; private readonly string _version; private readonly Func<CancellationToken,Task<string>> _verify; private readonly TcpListener _listener;
    private readonly Action<string> _status; private readonly X509Certificate2 _clientCertificate; private readonly GuardedGameJob _job=new();
    /// <summary>
    /// _connections caps concurrently handled local clients at eight; _verification lets only one
    /// verification callback run at a time.
    /// </summary>
    private readonly CancellationTokenSource _stop=new(); private readonly SemaphoreSlim _connections=new(8,8);
    private readonly SemaphoreSlim _verification=new(1,1);
    public GuardRelay(GuardRelayOptions options,string version,Func<CancellationToken,Task<string>> verify,Action<string> status){
        // Port may be 1-65535, but LocalPort must be 1024-65535.
        if(string.IsNullOrWhiteSpace(options.Host)||options.Port is <1 or >65535||options.LocalPort is <1024 or >65535)throw new InvalidOperationException("Guard configuration is incomplete.");
        if(!IsHash(options.CertificateSha256))throw new InvalidOperationException("Guard configuration is incomplete.");
        // ApprovedManifestSha256 must be 64 hex digits, or blank with a non-blank
        // ManifestSigningPublicKeyPem; e.g. a blank hash with a blank key throws, as does a
        // 63-character hash whatever the key.
        if(!IsHash(options.ApprovedManifestSha256) && (!string.IsNullOrWhiteSpace(options.ApprovedManifestSha256)||string.IsNullOrWhiteSpace(options.ManifestSigningPublicKeyPem)))
            throw new InvalidOperationException("Guard configuration is incomplete.");
        _options=options;_version=version;_verify=verify;_status=status;
        if (!string.IsNullOrWhiteSpace(options.TestClientCertificatePath)) {
            if (options.Host!="localhost"
                && options.Host!="127.0.0.1") throw new InvalidOperationException("File-based test certificates are only allowed for localhost.");
            _clientCertificate=new(options.TestClientCertificatePath,
                File.ReadAllText(options.TestClientCertificatePasswordFile).Trim(), X509KeyStorageFlags.UserKeySet);
        } else {
            if(string.IsNullOrWhiteSpace(options.ClientCertificateThumbprint))throw new InvalidOperationException("This installation has not been enrolled for guarded login.");
            using var store=new X509Store(StoreName.My,StoreLocation.CurrentUser); store.Open(OpenFlags.ReadOnly);
            // The thumbprint search in CurrentUser\My also returns certificates not currently
            // valid, and the first one holding a private key is used.
            _clientCertificate=store.Certificates.Find(X509FindType.FindByThumbprint,options.ClientCertificateThumbprint,false).Cast<X509Certificate2>().FirstOrDefault(c=>c.HasPrivateKey)??throw new InvalidOperationException("Installation credential was not found.");
        }
        if(!_clientCertificate.HasPrivateKey)throw new InvalidOperationException("Installation credential has no private key.");
        // The listener binds only to loopback with exclusive address use and a backlog of 8; the
        // accept loop starts last, so a constructor that throws never listens.
        _listener=new TcpListener(IPAddress.Loopback,options.LocalPort); _listener.Server.ExclusiveAddressUse=true; _listener.Start(8); _=AcceptAsync();
    }
    public int StartGame(string executable,string directory)=>_job.Start(executable,directory);
    /// <summary>
    /// A hash here is exactly 64 hexadecimal characters in either case.
    /// </summary>
    private static bool IsHash(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    private async Task AcceptAsync()
    {
        // WaitAsync with a zero timeout does not wait: while eight handlers are active, new
        // clients are closed at once, and each unawaited HandleAsync releases its own slot.
        // Exceptions after Dispose cancels _stop count as shutdown; any other failure ends the
        // loop for good and is reported.
        try { while(!_stop.IsCancellationRequested){ var client=await _listener.AcceptTcpClientAsync(_stop.Token); if(!await _connections.WaitAsync(0,_stop.Token)){client.Dispose();continue;} _=HandleAsync(client);} }
        catch(Exception) when(_stop.IsCancellationRequested){}
        catch(Exception){_status("Guard local listener stopped. Restart the launcher.");}
    }
    private async Task HandleAsync(TcpClient client)
    {
        // Each connection gets three minutes in total for ownership check, verification, permit,
        // login and relaying, and is also cancelled by Dispose.
        using var _=client; using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token); timeout.CancelAfter(TimeSpan.FromMinutes(3)); var cancellation=timeout.Token;
        // Failures are reported by exception type name only, not by message.
        try {
            var endpoint=(IPEndPoint)client.Client.RemoteEndPoint!;
            // The peer's port is the client side of the loopback connection; only a socket owned
            // by a process in the guarded job passes.
            if(!_job.OwnsLoopbackConnection(endpoint.Port,_options.LocalPort)){_status("Direct game launch refused. Use PLAY in the launcher.");return;}
            // Verification is serialized across connections, and the semaphore is released even
            // when the callback throws.
            await _verification.WaitAsync(cancellation);
            string manifest;
            try { manifest=await _verify(cancellation); } finally { _verification.Release(); }
            // With an approved hash configured, the verified manifest must equal it ignoring case;
            // with none configured any manifest is sent to the server.
            if(!string.IsNullOrWhiteSpace(_options.ApprovedManifestSha256)
                && !manifest.Equals(_options.ApprovedManifestSha256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Client release does not match the guard policy.");
            // Permit and login use two separate TLS connections: action 1 trades version and
            // manifest for a token, action 2 presents that token and needs status byte 1 before
            // any game traffic flows.
            var token=await RequestPermitAsync(manifest,cancellation);
            await using var server=await ConnectAsync(cancellation);
            await HeaderAsync(server,2,cancellation); await WriteStringAsync(server,token,cancellation);
            if(await ReadByteAsync(server,cancellation)!=1)throw new InvalidOperationException("Login authorization refused.");
            var local=client.GetStream();
            var up=local.CopyToAsync(server,cancellation); var down=server.CopyToAsync(local,cancellation);
            // When either direction ends, the token is cancelled and both sockets closed so the
            // other copy stops too; the exceptions that follow are swallowed because cancellation
            // is set.
            await Task.WhenAny(up,down); timeout.Cancel(); client.Close(); server.Close();
            try { await Task.WhenAll(up,down); } catch when(cancellation.IsCancellationRequested) { }
        }
        catch(Exception) when(_stop.IsCancellationRequested){}
        catch(Exception ex){_status("Guard login failed: "+ex.GetType().Name);}
        finally{_connections.Release();}
    }
    /// <summary>
    /// Any status byte other than 1 is a refusal and throws.
    /// </summary>
    public async Task<string> RequestPermitAsync(string manifest,CancellationToken ct)
    {
        await using var socket=await ConnectAsync(ct);
        await HeaderAsync(socket,1,ct); await WriteStringAsync(socket,_version,ct); await WriteStringAsync(socket,manifest,ct);
        if(await ReadByteAsync(socket,ct)!=1)throw new InvalidOperationException("Launcher release was refused by the server.");
        // The token may be framed as 1 to 43 characters but must be exactly 43 letters, digits,
        // '_' or '-'.
        var token=await ReadStringAsync(socket,43,ct); if(token.Length!=43||token.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_'&&c!='-'))throw new InvalidDataException("Invalid guard response.");
        return token;
    }
    private async Task<SslStream> ConnectAsync(CancellationToken ct)
    {
        // Connecting and the TLS handshake share a 10-second limit on top of the caller's token.
        var tcp=new TcpClient(); using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(10));
        // Chain and name errors are not consulted; the server certificate is accepted by
        // PinMatches alone. On failure the SslStream, then the TcpClient, are disposed before
        // rethrowing.
        try { await tcp.ConnectAsync(_options.Host,_options.Port,timeout.Token); var ssl=new SslStream(tcp.GetStream(),false,(_,certificate,_,_)=>certificate is not null && PinMatches(certificate));
            // Only TLS 1.2 or 1.3, and the client certificate is offered whatever issuers the
            // server asks for.
            try { await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions{TargetHost=_options.Host,EnabledSslProtocols=SslProtocols.Tls12|SslProtocols.Tls13,ClientCertificates=[_clientCertificate],LocalCertificateSelectionCallback=(_,_,_,_,_)=>_clientCertificate},timeout.Token); return ssl;}
            catch { await ssl.DisposeAsync(); throw; }
        }
        catch { tcp.Dispose(); throw; }
    }
    private bool PinMatches(X509Certificate certificate)
    {
        using var server=new X509Certificate2(certificate);
        // A certificate outside its validity window is rejected even if its hash matches.
        if(DateTime.UtcNow<server.NotBefore.ToUniversalTime()||DateTime.UtcNow>server.NotAfter.ToUniversalTime())return false;
        // The pin is the SHA-256 of the full DER certificate, compared as hex ignoring case.
        return Convert.ToHexString(SHA256.HashData(server.RawData)).Equals(_options.CertificateSha256,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Every request opens with the eight ASCII bytes NYRAGRD1 and one action byte.
    /// </summary>
    private static async Task HeaderAsync(Stream stream,byte action,CancellationToken ct){await stream.WriteAsync(Encoding.ASCII.GetBytes("NYRAGRD1"),ct);await stream.WriteAsync(new[]{action},ct);}
    /// <summary>
    /// Strings are framed as a big-endian 16-bit byte count then ASCII, limited to 1-256 printable
    /// non-space characters (33-126); e.g. "abc" goes out as 00 03 61 62 63. ReadByteAsync throws
    /// if the stream ends before a byte arrives.
    /// </summary>
    private static async Task WriteStringAsync(Stream stream,string value,CancellationToken ct){if(value.Length<1||value.Length>256||value.Any(c=>c<33||c>126))throw new InvalidDataException();var bytes=Encoding.ASCII.GetBytes(value);var header=new byte[2];BinaryPrimitives.WriteUInt16BigEndian(header,(ushort)bytes.Length);await stream.WriteAsync(header,ct);await stream.WriteAsync(bytes,ct);}    private static async Task<int> ReadByteAsync(Stream stream,CancellationToken ct){var one=new byte[1];await stream.ReadExactlyAsync(one,ct);return one[0];}
    /// <summary>
    /// ReadStringAsync rejects a zero length or one above maximum before allocating. Dispose
    /// cancels _stop before stopping the listener so the accept loop treats the resulting exception
    /// as shutdown.
    /// </summary>
    private static async Task<string> ReadStringAsync(Stream stream,int maximum,CancellationToken ct){var header=new byte[2];await stream.ReadExactlyAsync(header,ct);int length=BinaryPrimitives.ReadUInt16BigEndian(header);if(length<1||length>maximum)throw new InvalidDataException();var value=new byte[length];await stream.ReadExactlyAsync(value,ct);return Encoding.ASCII.GetString(value);}    public void Dispose(){_stop.Cancel();_listener.Stop();_job.Dispose();_clientCertificate.Dispose();}
}
