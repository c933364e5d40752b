/*
 * Declares an empty Ransac class in the DualCamera namespace.
 */
namespace Jallavia.Breeze.Api.DualCamera
{
    public class Ransac
    {
    }
}
