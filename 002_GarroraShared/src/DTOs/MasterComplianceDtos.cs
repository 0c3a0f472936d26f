namespace Garrora.Shared.DTOs;

/// <summary>
/// A compliance circular carried in the master sync payload.
/// </summary>
public class ComplianceCircularDto
{
}

/// <summary>
/// A master compliance carried in the master sync payload.
/// </summary>
public class MasterComplianceDto
{
}
