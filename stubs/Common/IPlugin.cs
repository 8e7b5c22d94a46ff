// Stand-in for the host program's contract assembly: the real one comes with the host that
// loads this plug-in.
namespace Common
{
    /// <summary>
    /// The contract that the host imports under the name "PluginForSambaIn"; the plug-in is
    /// shown by the host as it is, so the contract has no members.
    /// </summary>
    public interface IPlugin
    {
    }
}
