using Agilent.SAPhysics.AlignData.CalFiles;

namespace Agilent.SAPhysics.AlignData.CalFileItem
{ 
}
