namespace Plugin.App.Enums;

/// <summary>How the guest was identified at check-in.</summary>
public enum CheckInType
{
    Phone,
    Card
}

/// <summary>How a SailPlay guest came to be registered.</summary>
public enum RegistrationType
{
    /// <summary>By the plug-in, when a scanned guest was not found.</summary>
    Auto
}

/// <summary>The SailPlay tag categories the plug-in reads.</summary>
public enum TagCategoryName
{
    /// <summary>
    /// Read by category through ISailPlayUserService.GetCategoryTags, which caches each category's
    /// tags unless forced to update.
    /// </summary>
    Visible,
    Manual
}

public enum PrimaryUserEditorMode
{
    Registration,
    NewCard
}
