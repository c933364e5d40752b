namespace Jallavia.Breeze.Api.Util.License;

/// <summary>
/// The registration a licence file carries.
/// </summary>
public record RtRegInfo(int Id, int Lid, string SerialUac, long Timestamp, bool IsArchived, bool IsUnbound, DateTime ExpiryDate);
