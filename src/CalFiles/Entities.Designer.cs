using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects.DataClasses;
using Agilent.SAPhysics.AlignData.CalFiles;

// The entity classes of AlignDataModel (CalFiles.AlignDataEf.csdl) and the relationships their
// navigation properties name.
[assembly: EdmSchema()]
[assembly: EdmRelationship("AlignDataModel", "FK_RFFlatnessValues_RFFlatness", "RFFlatness", RelationshipMultiplicity.One, typeof(RFFlatness), "RFFlatnessValue", RelationshipMultiplicity.Many, typeof(RFFlatnessValue), true)]
[assembly: EdmRelationship("AlignDataModel", "FK_ProbeCorrectionFilterCoeffsValues_Probes", "Probe", RelationshipMultiplicity.One, typeof(ProbeRow), "ProbeCorrectionFilterCoeffsValue", RelationshipMultiplicity.Many, typeof(ProbeCorrectionFilterCoeffsValue), true)]
[assembly: EdmRelationship("AlignDataModel", "FK_TailDataValues_TailData", "TailData", RelationshipMultiplicity.One, typeof(TailData), "TailDataValue", RelationshipMultiplicity.Many, typeof(TailDataValue), true)]

namespace Agilent.SAPhysics.AlignData.CalFiles
{
}
