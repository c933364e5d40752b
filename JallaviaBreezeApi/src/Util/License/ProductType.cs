namespace Jallavia.Breeze.Api.Util.License;

/// <summary>
/// The product a usage log names.
/// </summary>
public enum ProductType
{
    Api
}
