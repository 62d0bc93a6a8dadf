// Stand-in for the DORVODOR framework's NetExceptions part, which is not in this repository.
using System;

namespace DORVODOR.NetExceptions
{
    public class DORVODORBadConsoleColumnsFormattingException : Exception
    {
        public DORVODORBadConsoleColumnsFormattingException(string message)
            : base(message)
        {
        }
    }

    public class DORVODORCompressedStorageDuplicateResourceNameException : Exception
    {
    }
}
