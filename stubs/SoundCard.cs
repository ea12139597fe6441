// Stand-in for the sound card (a device, not rebuilt here), compiled into the client: the
// microphone gives 48 kHz 16-bit mono frames of silence, and the speaker appends what it plays to
// speaker-<name>.wav beside the exe, so what was heard can be checked.
namespace Rentatra.Client.Shared;

public class Microphone
{
    public bool Open() => true;

    public void Read(short[] frame) => Array.Clear(frame, 0, frame.Length);
}

public class Speaker
{
    private readonly string _path;

    public bool IsOpen { get; }

    public Speaker(string name)
    {
        _path = Path.Combine(AppContext.BaseDirectory, "speaker-" + name + ".wav");
        try
        {
            using var f = new FileStream(_path, FileMode.OpenOrCreate);
            if (f.Length < 44) WriteHeader(f, 0);
            IsOpen = true;
        }
        catch
        {
            IsOpen = false;
        }
    }

    public void Play(short[] pcm, int count)
    {
        lock (this)
        {
            using var f = new FileStream(_path, FileMode.Open);
            f.Seek(0, SeekOrigin.End);
            var bytes = new byte[count * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            f.Write(bytes, 0, bytes.Length);
            WriteHeader(f, (int)f.Length - 44);
        }
    }

    private static void WriteHeader(FileStream f, int dataBytes)
    {
        f.Seek(0, SeekOrigin.Begin);
        var w = new BinaryWriter(f);
        w.Write("RIFF".ToCharArray());
        w.Write(36 + dataBytes);
        w.Write("WAVEfmt ".ToCharArray());
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(48000);
        w.Write(48000 * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data".ToCharArray());
        w.Write(dataBytes);
        w.Flush();
    }
}
