/*
 * Declares the enumerations shared across the core library; it holds no logic, so what each member
 * means comes from the code that switches on it. No member sets an explicit value, so the first
 * member listed is zero and is what an unset field or default(T) of that type reads as.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VelleDex.Core;

public enum IslandMode
{
    Idle,
    Activity,
    Preview,
    Expanded,
    Alert,
    Hidden,
    Peek
}

public enum IslandModule
{
    Media,
    Shelf,
    Clipboard,
    Notes,
    Dictation,
    Weather,
    Companions,
    Timers,
    Drop,
    Controls
}

public enum DropItemKind
{
    File,
    Text
}

/// <summary>
/// Unknown is listed last, so default(PetSpecies) is Cat rather than Unknown.
/// </summary>
public enum PetSpecies
{
    Cat,
    Dog,
    Turtle,
    Fish,
    Unknown
}

/// <summary>
/// The recognized room a pet is in.
/// </summary>
public enum HabitatKind
{
    CozyNook,

    Garden,

    Aquarium,

    PondGarden,

    Unknown
}

/// <summary>
/// Ok is the zero value, so a verdict that is never assigned reads as Ok.
/// </summary>
public enum UploadVerdict
{
    Ok,
    BadRequest,
    Forbidden,
    AlreadyReceiving,
}

public enum FocusPhase
{
    None,
    Work,
    Break,
    LongBreak
}

/// <summary>
/// Running is the zero value, so a default-initialized timer state reads as running.
/// </summary>
public enum TimerState
{
    Running,
    Paused,
    Done
}

public enum CompanionActivity
{
    Idle,

    Notice,

    Walking,
    Running,
    Swimming,
    Interacting,
    Settling,
    Resting,
    Leaving,
    Returning,

    Playing,
}

public enum AccessoryKind
{
    Other,
    Headphones,
    Mouse,
    Keyboard,
    Controller
}

public enum CompanionSurface
{
    Dry,
    Water,
    Either
}

public enum ChineseScript
{
    Unknown,
    Simplified,
    Traditional
}

public enum ClipKind
{
    Text,
    Image,
    Files
}

public enum TranslationStatus
{
    Working,
    Done,
    Failed
}

public enum TranslationQuality
{
    Good,
    Check,
    ShortPhrase
}

public enum TranslationSkip
{
    None,
    NotProse,
    TooLong,
    Unsure,
    Unsupported,
    AlreadyTarget
}

public enum DictationState
{
    Idle,
    Listening,
    Transcribing,
    Polishing,
    Error
}

/// <summary>
/// Measuring is first, so a fresh default value reads as still measuring.
/// </summary>
public enum Audibility
{
    Measuring,
    Quiet,
    Detected,
    Loud
}

public enum DictationMessageKind
{
    Hello,
    Ping,
    State,
    Text,
    Level,
    Live,
    Stats,
    Reply,
    Event
}
