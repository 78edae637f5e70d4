using System.Collections.Generic;

namespace VelleDex.Core
{
    /// <summary>
    /// A GPU device discovered by a probe.
    /// </summary>
    public sealed record GpuDevice
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public long TotalVramMb { get; init; }
    }

    /// <summary>
    /// Which accelerated backends each voice engine can use on this machine.
    /// </summary>
    public sealed record VoiceAccelerators
    {
        /// <summary>
        /// Record equality compares these lists by reference, so two instances with equal contents
        /// are still unequal. Init-only stops reassigning the list but not adding to it.
        /// </summary>
        public List<string> Transcribe { get; init; } = new();
        public List<string> Ort { get; init; } = new();
        /// <summary>
        /// GPU devices the accelerated backends could run on.
        /// </summary>
        public List<GpuDevice> GpuDevices { get; init; } = new();
    }

    /// <summary>
    /// Progress of a model download.
    /// </summary>
    public sealed record DownloadProgress
    {
        public string ModelId { get; init; } = "";
        public long Downloaded { get; init; }
        public long Total { get; init; }
        /// <summary>
        /// Percentage is stored on its own and is not derived here from Downloaded and Total.
        /// </summary>
        public double Percentage { get; init; }
    }

    /// <summary>
    /// A single key-capture event while a hotkey is being recorded.
    /// </summary>
    public sealed record KeyCaptureEvent
    {
        public List<string> Modifiers { get; init; } = new();
        /// <summary>
        /// Key has no initializer, so it is null unless the producer sets it, unlike HotkeyString
        /// and Modifiers, which start empty.
        /// </summary>
        public string Key { get; init; }
        public bool IsKeyDown { get; init; }
        public string HotkeyString { get; init; } = "";
    }

    /// <summary>
    /// Result of a hotkey bind attempt.
    /// <c>Binding</c> is filled in on success; <c>Error</c> carries the failure message on failure.
    /// </summary>
    public sealed record BindingResponse
    {
        public bool Success { get; init; }
        public VoiceBinding? Binding { get; init; }
        /// <summary>
        /// Error has no initializer, so it stays null when the producer leaves it unset, as on a
        /// successful bind.
        /// </summary>
        public string Error { get; init; }
    }

    /// <summary>
    /// Whether a model is currently loaded and which one.
    /// </summary>
    public sealed record ModelLoadStatus
    {
        public bool IsLoaded { get; init; }
        /// <summary>
        /// CurrentModel starts null rather than empty, so check for null before using it.
        /// </summary>
        public string CurrentModel { get; init; }
    }

    /// <summary>
    /// Result of a meeting-recording stop: the final transcript and, if it was stored,
    /// the new history row id. <c>HistoryId</c> is null otherwise.
    /// </summary>
    public sealed record MeetingResult
    {
        public string Transcript { get; init; } = "";
        public long? HistoryId { get; init; }
    }

    /// <summary>
    /// Whether system-audio capture is available on this machine.
    /// </summary>
    public sealed record SystemAudioSupport
    {
        public bool Supported { get; init; }
        /// <summary>
        /// DeviceName starts null, unlike Detail, which starts as an empty string.
        /// </summary>
        public string DeviceName { get; init; }
        public string Detail { get; init; } = "";
    }

    /// <summary>
    /// Whether the app holds microphone access.
    /// </summary>
    public sealed record MicrophonePermission
    {
        public bool Supported { get; init; }
        public string OverallAccess { get; init; } = "";
    }
}
