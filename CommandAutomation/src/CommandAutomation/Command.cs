/*
 * Declares plain data classes for commands, with no logic. A base class holds two boolean flags.
 * Three empty category classes derive from it. The concrete commands derive either from a category
 * or straight from the base, and two of them carry a file name.
 */
namespace CommandAutomation
{
    public class Command 
    {
        public bool Processed { get; set; }
        public bool token { get; set; }
    }
    public class ImmediateCommand : Command
    {

    }

    public class GeneralCommand : Command
    {

    }

    public class UICommand : Command
    {
        
    }
    public class Mainview : GeneralCommand
    {
        
    }

    public class Restart : GeneralCommand
    {

    }

    public class Quit : GeneralCommand
    {
        
    }

    public class Update : GeneralCommand
    {
        
    }

    /// <summary>
    /// This class derives straight from the base, so a type check against any of the three
    /// categories will not match it; the next two classes are built the same way.
    /// </summary>
    public class SentryCrash : Command
    {

    }

    public class SentryException : Command
    {

    }

    public class EnableDebugLogging : Command
    {

    }

    public class ProcessHedgePreset : GeneralCommand
    {
        public string fileName { get; set; }
    }

    public class ProcessMhlFile : GeneralCommand
    {
        public string fileName { get; set; }
    }
}
