using System.Security.AccessControl;
using System.Security.Principal;

namespace RaltaTor
{
    public class GeneralConstants
    {
        //unique register launching shortcut key corresponding to Windows CLient application process
        public const string UniqueIdentifier = "F9CE0C4B-0AD2-4D2A-A485-6DBD6F188BFA";
    }
}
