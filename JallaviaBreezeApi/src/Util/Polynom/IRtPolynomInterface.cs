namespace Jallavia.Breeze.Api.Util.Polynom;

/// <summary>
/// Marks the lexer and parser of polynom expressions; their shared token ids and constants are in
/// RtPolynomInterfaceFields.
/// </summary>
public interface IRtPolynomInterface
{
}
