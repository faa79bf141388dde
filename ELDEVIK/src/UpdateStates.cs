/*
 * Lifecycle states that UpdateController's state field moves between.
 */
namespace ELDEVIK
{
    public enum UpdateStates
    {
        Disconnected,
        Connected,
        Updating,
        Error
    }
}
