namespace Plugin.Sdk.Wpf.Enums;

/// <summary>How a dialog's window is attached to the iikoFront process.</summary>
public enum ProcessAttachingType
{
    /// <summary>A window of its own, modal to the caller.</summary>
    None
}
