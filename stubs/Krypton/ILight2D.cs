// Stand-in for the Krypton 2D lighting renderer: what its light lists hold.
namespace Krypton.Lights
{
    public interface ILight2D
    {
    }
}
