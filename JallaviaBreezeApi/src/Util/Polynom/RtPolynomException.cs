/*
 * Error raised by the polynom parser for empty, malformed or unmatched input.
 */
namespace Jallavia.Breeze.Api.Util.Polynom;

public class RtPolynomException : Exception
{
    public RtPolynomException(string message) : base(message)
    {}
}
