// Stand-in for ADO (ADODB), written for CalvaRex: the enumeration members CalvaRex passes, with ADO's values.
namespace ADODB
{
    public enum ConnectPromptEnum
    {
        adPromptCompleteRequired = 3
    }

    public enum CursorLocationEnum
    {
        adUseClient = 3,
        adUseClientBatch = 3
    }

    public enum CursorTypeEnum
    {
        adOpenForwardOnly = 0
    }

    public enum LockTypeEnum
    {
        adLockReadOnly = 1
    }
}
