// Stands in for the PhotonFocus camera library, which is not part of this code base: the PhotonFocus
// SDK and its cameras are not on these machines, so it finds no camera.
namespace Jallavia.Hardware.PhotonFocus;

public static class PhotonFocusLib
{
    public static string[] GetAvailableIps() => [];
}
