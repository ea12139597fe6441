/*
 * Plain mutable holder for the voice host, port, callsign and password.
 */
namespace Rentatra.Client.Shared;

/// <summary>语音连接参数（Config.ToVoiceConfig 填写）。</summary>
public class VoiceConfig
{
    public string VoiceHost = "";
    public int VoicePort;
    public string Callsign = "";
    public string Password = "";
}
