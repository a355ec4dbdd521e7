/*
 * Names the commands this program issues, numbered 0 to 7 in declaration order.
 */
namespace priraria
{
    public enum Mbn_CmdID
    {
        ATE,
        ATI,
        AT_IMAGE,
        AT_BOOTHOLD,
        AT_RESET,
        AT_GETOEMPRIINFO,
        AT_CUSTOM,
        AT_CUSTOM_GPIPSARENABLE
    }
}
