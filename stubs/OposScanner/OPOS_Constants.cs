// Stand-in for the OPOS constants COM interop assembly (OPOSCONSTANTSLib), which only the
// Windows OPOS control objects install. It holds the UnifiedPOS values that eldevik uses.
namespace OPOSCONSTANTSLib
{
    public enum OPOS_Constants
    {
        OPOS_SUCCESS = 0,
        OPOS_E_CLOSED = 101,
        OPOS_E_NOTCLAIMED = 103,
        OPOS_E_NOHARDWARE = 107,
        OPOS_E_NOEXIST = 109,
        OPOS_E_EXTENDED = 114,
        OPOS_SUE_UF_COMPLETE = 2200,
        OPOS_SUE_UF_FAILED_DEV_OK = 2201,
        OPOS_SUE_UF_FAILED_DEV_UNRECOVERABLE = 2202,
        OPOS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE = 2203,
        OPOS_SUE_UF_FAILED_DEV_UNKNOWN = 2204,
        OPOS_SUE_UF_COMPLETE_DEV_NOT_RESTORED = 2205
    }
}
