namespace VelleDex.Core;

/// <summary>Why a drop was refused.</summary>
public enum DropRefusal
{
    /// <summary>
    /// None is the default value and means the drop was accepted.
    /// </summary>
    None,
    Invalid,
    TooManyFiles,
    NotEnoughSpace,
}
