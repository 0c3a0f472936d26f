namespace Garrora.Shared.Models.Master;

/// <summary>
/// The licence key that LicenseRegisteredDevice rows belong to.
/// </summary>
public class LicenseKey
{
}

/// <summary>
/// The master compliance that a MasterDueDateRule belongs to.
/// </summary>
public class MasterCompliance
{
}

/// <summary>
/// The dealer profile of a MasterUser.
/// </summary>
public class Dealer
{
}
