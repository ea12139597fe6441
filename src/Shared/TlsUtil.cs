/*
 * Opens TLS 1.2 client connections with its own certificate decision, and loads the CA file that
 * decision can pin to. Connect dials TCP with a timeout and wraps the socket in an SslStream whose
 * validation callback calls Check. A failed handshake becomes an AuthenticationException carrying
 * Check's reason. Check first requires the host name to match through NameMatches. It then either
 * takes the platform's validation result when no CA is loaded, or requires the built chain to
 * contain one of the loaded CA certificates.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Rentatra.Client.Shared;

/// <summary>TLS 连接与 CA 加载：服务器证书必须与主机名相符，并链到已加载的 CA。</summary>
public static class TlsUtil
{
    private const int ConnectTimeoutMs = 8000;

    /// <summary>读取 PEM（可含多张）或 DER 证书文件；文件不存在或读不了时返回空集合。</summary>
    public static X509Certificate2Collection LoadCa(string path)
    {
        var ca = new X509Certificate2Collection();
        try
        {
            // Without a PEM BEGIN marker, the whole file is parsed as one DER certificate.
            // Otherwise each BEGIN/END block's base64 is decoded, and FromBase64String skips the
            // line breaks inside it.
            if (!File.Exists(path)) return ca;
            var text = File.ReadAllText(path, Encoding.ASCII);
            const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
            var at = text.IndexOf(begin, StringComparison.Ordinal);
            if (at < 0) ca.Add(new X509Certificate2(File.ReadAllBytes(path)));
            while (at >= 0)
            {
                var stop = text.IndexOf(end, at, StringComparison.Ordinal);
                // A BEGIN without a matching END stops the scan and keeps the certificates read so
                // far.
                if (stop < 0) break;
                var b64 = text.Substring(at + begin.Length, stop - at - begin.Length);
                ca.Add(new X509Certificate2(Convert.FromBase64String(b64)));
                at = text.IndexOf(begin, stop, StringComparison.Ordinal);
            }
        }
        catch
        {
            // Any parse failure empties the collection, so Check then relies on the platform's
            // validation instead of a partial CA set.
            ca.Clear();
        }
        return ca;
    }

    /// <summary>
    /// TCP（限时）+ TLS 客户端握手。tcp 在套接字建立后立即赋值，由调用方在 finally 里关闭。
    /// ca 为空时按系统信任校验。clientCert 为 true 时才出示客户端证书（现有调用方都不出示）。
    /// </summary>
    public static SslStream Connect(string host, int port, string? saveCert, X509Certificate2Collection ca,
        bool clientCert, Action<string> log, ref TcpClient? tcp)
    {
        tcp = new TcpClient { NoDelay = true };
        try
        {
            // Wait returns false on timeout. A connect error arrives as an AggregateException and
            // is unwrapped below, so callers see the socket error itself.
            if (!tcp.ConnectAsync(host, port).Wait(ConnectTimeoutMs))
                throw new TimeoutException($"连接 {host}:{port} 超时（{ConnectTimeoutMs / 1000} 秒）");
        }
        catch (AggregateException e)
        {
            throw e.GetBaseException();
        }

        string? refused = null;
        X509Certificate? seen = null;
        var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, errors) =>
        {
            // refused keeps Check's reason so the thrown exception can report it instead of the
            // generic handshake error.
            seen = cert;
            refused = Check(host, cert, errors, ca);
            return refused == null;
        });
        try
        {
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
        }
        catch (Exception e)
        {
            ssl.Dispose();
            throw new AuthenticationException(refused ?? $"TLS 握手失败 {host}:{port}: {e.Message}", e);
        }

        // The leaf certificate is exported DER-encoded, and only after the handshake has
        // succeeded.
        if (!string.IsNullOrEmpty(saveCert) && seen != null)
        {
            File.WriteAllBytes(saveCert, seen.Export(X509ContentType.Cert));
            log($"服务器证书已保存: {saveCert}");
        }
        return ssl;
    }

    /// <summary>null = 通过；否则是拒绝原因。</summary>
    private static string? Check(string host, X509Certificate? cert, SslPolicyErrors errors, X509Certificate2Collection ca)
    {
        if (cert == null) return $"{host} 没有出示服务器证书";
        var leaf = new X509Certificate2(cert);
        // Mono 只在系统信任的链上才报主机名不符，所以这里自己再比一次
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 || !NameMatches(leaf, host))
            return $"服务器证书与主机名 {host} 不符（{cert.Subject}）";
        // With no CA loaded, any policy error reported by the platform rejects the certificate.
        if (ca.Count == 0)
            return errors == SslPolicyErrors.None ? null : $"服务器证书不受系统信任（{cert.Subject}）: {errors}";
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // AllowUnknownCertificateAuthority lets the chain build end at a root outside the system
        // store. Acceptance then rests only on some chain element having the thumbprint of a
        // loaded CA. Revocation is not checked.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.ChainPolicy.ExtraStore.AddRange(ca);
        if (chain.Build(leaf))
            foreach (var el in chain.ChainElements)
                foreach (var c in ca)
                    if (el.Certificate.Thumbprint == c.Thumbprint)
                        return null;
        return $"服务器证书不是由已加载的 CA 签发（{leaf.Subject}，签发者 {leaf.Issuer}）";
    }

    /// <summary>证书的 DNS 名（subjectAltName 的 dNSName，没有时用 CN）是否含 host，支持 "*." 通配一级。</summary>
    private static bool NameMatches(X509Certificate2 cert, string host)
    {
        var names = new List<string>();
        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != "2.5.29.17") continue;
            var der = ext.RawData;
            // RawData is a DER SEQUENCE of names. Starting at 1 skips the SEQUENCE tag so
            // DerLength reads its length. Context tag 0x82 marks a dNSName, and other name types
            // are skipped by their length.
            var p = 1;
            var end = DerLength(der, ref p) + p;
            while (p < end)
            {
                var tag = der[p++];
                var len = DerLength(der, ref p);
                if (tag == 0x82) names.Add(Encoding.ASCII.GetString(der, p, len));
                p += len;
            }
        }
        // When no dNSName is found, the subject's simple name is used instead.
        if (names.Count == 0) names.Add(cert.GetNameInfo(X509NameType.SimpleName, false));
        var dot = host.IndexOf('.');
        // A wildcard covers one label only. *.example.com matches a.example.com because both leave
        // .example.com, but it does not match a.b.example.com or example.com.
        return names.Any(n => string.Equals(n, host, StringComparison.OrdinalIgnoreCase)
                              || (n.StartsWith("*.", StringComparison.Ordinal) && dot > 0
                                  && string.Equals(n.Substring(1), host.Substring(dot), StringComparison.OrdinalIgnoreCase)));
    }

    private static int DerLength(byte[] der, ref int p)
    {
        int b = der[p++];
        // In the short form, a single byte below 0x80 is the length. In the long form, the low 7
        // bits give how many big-endian length bytes follow; for example, 0x81 0xC8 means 200.
        if (b < 0x80) return b;
        var v = 0;
        for (var i = 0; i < (b & 0x7F); i++) v = (v << 8) | der[p++];
        return v;
    }
}
