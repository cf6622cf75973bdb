/*
 * Names the two ways a register is reached: wired or wireless.
 */
namespace Renrelix.OKC.Bridge.Models
{
    internal enum OkcConnectionMode
    {
        Wired,
        Wireless
    }
}
