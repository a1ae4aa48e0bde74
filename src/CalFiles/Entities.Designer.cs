namespace Agilent.SAPhysics.AlignData.CalFiles
{
}
