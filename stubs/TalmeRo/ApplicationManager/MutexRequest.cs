// Stand-in for the maker's framework (TalmeRo.ApplicationManager.Common): the named mutex an
// Application Manager invocation runs under.
namespace TalmeRo.ApplicationManager.Common
{
    public class MutexRequest
    {
        private MutexRequest(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static MutexRequest Create(string name)
        {
            return new MutexRequest(name);
        }
    }
}
