/*
 * Names a second command set whose shared names carry different values than in Mbn_CmdID, e.g.
 * AT_RESET is 5 here but 4 there, so casting between the two enums mismatches them.
 */
namespace priraria
{
    public enum oemPriReboot_at_cmd
    {
        ATI,
        AT_GETOEMPRIINFO,
        AT_PRIID,
        AT_ENTERCND,
        AT_CUSTOM_GPIOSARENABLE,
        AT_RESET
    }

}
