namespace Bowerbird.Core;

/// <summary>The amount of data of the group and the limit to show.</summary>
/// <param name="Bytes">The amount of data of the group.</param>
/// <param name="Quota">The storage limit of the group.</param>
/// <param name="AutoBudget">The byte limit of the auto-adjust mechanism.</param>
public sealed record GroupUsage(long Bytes, long Quota, long AutoBudget);
