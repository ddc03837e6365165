/// <summary>
/// The terminal's string: its length, then its characters.
/// </summary>
internal unsafe struct MqlStr
{
    internal int len;
    internal sbyte* ptr;
}

/// <summary>
/// A window handle, only in MessageBoxA's signature.
/// </summary>
internal struct HWND__
{
}

/// <summary>
/// Only in __FrameUnwindFilter's signature.
/// </summary>
internal struct _EXCEPTION_POINTERS
{
}
