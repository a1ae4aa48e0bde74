/*
 * Abstract holder of the BaseCalFile shared by every array view. Subclasses define what
 * DisconnectCalFile does.
 */
namespace Agilent.SAPhysics.AlignData.CalFiles
{
    public abstract class CalFileBaseArray
    {
        public abstract void DisconnectCalFile();   
        protected BaseCalFile _calFile;
        public CalFileBaseArray(BaseCalFile calFileIn) { _calFile = calFileIn; }
        public BaseCalFile CalFile { get { return _calFile; } }

    }
}
