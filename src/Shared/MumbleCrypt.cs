/*
 * Implements OCB2 authenticated encryption on top of one AES instance in ECB mode without padding,
 * so each TransformBlock call is a single raw block operation. Encrypt and Decrypt share Ocb,
 * which walks the full blocks. LastPad and Tag then handle the final piece and produce the 16-byte
 * tag, while Times2 advances the offset between blocks. SelfTest runs fixed inputs through both
 * directions and compares the results with stored expected bytes.
 */
using System.Security.Cryptography;

namespace Rentatra.Client.Shared;

/// <summary>Mumble 语音报文所用的 OCB2-AES128 加解密。</summary>
public sealed class MumbleCrypt : IDisposable
{
    private const int Block = 16;
    private readonly Aes _aes;
    private readonly ICryptoTransform _enc, _dec;

    public MumbleCrypt(byte[] key)
    {
        _aes = Aes.Create();
        _aes.Mode = CipherMode.ECB;
        _aes.Padding = PaddingMode.None;
        _aes.Key = key;
        _enc = _aes.CreateEncryptor();
        _dec = _aes.CreateDecryptor();
    }

    /// <summary>加密 len 字节，tag 得到 16 字节认证标签。</summary>
    public void Encrypt(byte[] plain, byte[] cipher, int len, byte[] nonce, byte[] tag)
    {
        Ocb(plain, cipher, len, nonce, tag, false);
    }

    /// <summary>解密 len 字节；标签与 tag 一致才返回 true。</summary>
    public bool Decrypt(byte[] cipher, byte[] plain, int len, byte[] nonce, byte[] tag)
    {
        // plain is written before the tag comparison, so its content is meaningful only when true
        // is returned.
        var want = new byte[Block];
        Ocb(cipher, plain, len, nonce, want, true);
        return want.SequenceEqual(tag);
    }

    /// <summary>OCB2：整块走 AES（解密时走 AES 逆运算），末块与密钥流异或，校验和总是取明文。</summary>
    private void Ocb(byte[] src, byte[] dst, int len, byte[] nonce, byte[] tag, bool decrypt)
    {
        var delta = new byte[Block];
        var checksum = new byte[Block];
        var tmp = new byte[Block];
        // The starting offset is the encryption of the nonce, so the nonce must be a full 16
        // bytes.
        _enc.TransformBlock(nonce, 0, Block, delta, 0);
        var plain = decrypt ? dst : src;
        var pos = 0;
        // The strict comparison always leaves the final block to LastPad, even when it is exactly
        // 16 bytes long. For example, len 40 processes blocks at 0 and 16 here and leaves rest =
        // 8.
        for (; len - pos > Block; pos += Block)
        {
            Times2(delta);
            Xor(tmp, delta, src, pos);
            (decrypt ? _dec : _enc).TransformBlock(tmp, 0, Block, tmp, 0);
            for (var i = 0; i < Block; i++) dst[pos + i] = (byte)(delta[i] ^ tmp[i]);
            // The checksum uses plaintext in both directions; when decrypting, plain is dst, which
            // was just written above.
            Xor(checksum, checksum, plain, pos);
        }
        var rest = len - pos;
        // LastPad doubles delta in place, so Tag below sees the offset already advanced for the
        // last block.
        var pad = LastPad(delta, rest);
        for (var i = 0; i < rest; i++) dst[pos + i] = (byte)(src[pos + i] ^ pad[i]);
        // Replaces the first rest bytes of pad with plaintext, so the checksum covers the last
        // plaintext bytes plus the remaining pad bytes. When decrypting, this must follow the XOR
        // above, which produced those bytes in dst. For len 0 nothing is copied, and the checksum
        // is the whole pad.
        Array.Copy(plain, pos, pad, 0, rest);
        Xor(checksum, checksum, pad, 0);
        Tag(delta, checksum, tag);
    }

    /// <summary>
    /// Mumble 客户端自检：复现 OCB2-AES128 的公开测试向量（draft-krovetz-ocb-00），并能解回原文。
    /// 通过返回 null，否则返回原因。
    /// </summary>
    public static string? SelfTest()
    {
        try
        {
            // The key bytes 0..15 also serve as the nonce in every call below.
            var key = Enumerable.Range(0, Block).Select(i => (byte)i).ToArray();
            using var c = new MumbleCrypt(key);
            var tag = new byte[Block];
            c.Encrypt(new byte[0], new byte[0], 0, key, tag);
            if (!tag.SequenceEqual(Hex("BF3108130773AD5EC70EC69E7875A7B0"))) return "空报文标签与测试向量不符";
            var source = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var crypted = new byte[40];
            c.Encrypt(source, crypted, 40, key, tag);
            if (!tag.SequenceEqual(Hex("9DB0CDF880F73E3E10D4EB3217766688"))) return "40 字节报文标签与测试向量不符";
            if (!crypted.SequenceEqual(Hex("F75D6BC8B4DC8D66B836A2B08B32A6369F1CD3C5228D79FD6C267F5F6AA7B231C7DFB9D59951AE9C")))
                return "40 字节密文与测试向量不符";
            var back = new byte[40];
            if (!c.Decrypt(crypted, back, 40, key, tag) || !back.SequenceEqual(source)) return "解密后与原文不符";
            return null;
        }
        catch (Exception e)
        {
            return "自检异常: " + e.Message;
        }
    }

    public void Dispose()
    {
        _enc.Dispose();
        _dec.Dispose();
        _aes.Dispose();
    }

    /// <summary>最后一块（可能不足 16 字节）的密钥流：E(2·delta ⊕ 位长)。</summary>
    private byte[] LastPad(byte[] delta, int rest)
    {
        Times2(delta);
        var tmp = new byte[Block];
        var bits = rest * 8;
        // The last two bytes hold the bit length of the final piece; for example, rest 8 gives 64
        // = 0x0040.
        tmp[Block - 2] = (byte)(bits >> 8);
        tmp[Block - 1] = (byte)bits;
        Xor(tmp, tmp, delta, 0);
        var pad = new byte[Block];
        _enc.TransformBlock(tmp, 0, Block, pad, 0);
        return pad;
    }

    private void Tag(byte[] delta, byte[] checksum, byte[] tag)
    {
        var twice = (byte[])delta.Clone();
        Times2(twice);
        var tmp = new byte[Block];
        // delta XOR 2·delta equals 3·delta, so the tag is the encryption of checksum XOR 3·delta.
        for (var i = 0; i < Block; i++) tmp[i] = (byte)(delta[i] ^ twice[i] ^ checksum[i]);
        _enc.TransformBlock(tmp, 0, Block, tag, 0);
    }

    /// <summary>GF(2^128) 上乘 2。</summary>
    private static void Times2(byte[] b)
    {
        // Shifts the 16 bytes left as one big-endian number. If the top bit falls off, 0x87 is
        // folded into the low byte, which is the reduction step for this field.
        var carry = b[0] >> 7;
        for (var i = 0; i < Block - 1; i++) b[i] = (byte)((b[i] << 1) | (b[i + 1] >> 7));
        b[Block - 1] = (byte)((b[Block - 1] << 1) ^ (carry * 0x87));
    }

    private static void Xor(byte[] dst, byte[] a, byte[] b, int bOffset)
    {
        for (var i = 0; i < Block; i++) dst[i] = (byte)(a[i] ^ b[bOffset + i]);
    }

    private static byte[] Hex(string s)
    {
        var b = new byte[s.Length / 2];
        for (var i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }
}
