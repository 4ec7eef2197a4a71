// Stands in for .NET's System.DirectoryServices.ActiveDirectory domain lookup (Domain,
// DirectoryContext) over the stand-in directory's one domain.
namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class Domain
    {
        private Domain() { Name = DirectoryData.DomainName; }
        public string Name { get; private set; }

        public static Domain GetCurrentDomain() { return new Domain(); }

        /// <summary>Finds the domain by its DNS name or its short name.</summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            if (!DirectoryData.IsDomain(context.Name))
                throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
            return new Domain();
        }
    }
}
