// Stands in for the Deepgram.Microphone package: records the default input device through NAudio.
using NAudio.Wave;

namespace Deepgram.Microphone;

public static class Library
{
    // NAudio needs no global set-up or tear-down
    public static void Initialize() { }
    public static void Terminate() { }
}

public class Microphone
{
    private readonly WaveInEvent _waveIn;

    /// <summary>
    /// The format is fixed here, while the package constructor takes rate and channels as
    /// arguments.
    /// </summary>
    public Microphone(Action<byte[], int> push)
    {
        // 16 kHz, 16-bit, mono raw PCM, as the live transcription expects
        _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1) };
        _waveIn.DataAvailable += (s, e) => push(e.Buffer, e.BytesRecorded);
    }

    public void Start() => _waveIn.StartRecording();

    public void Stop() => _waveIn.Dispose();
}
