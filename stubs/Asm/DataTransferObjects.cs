// Stand-in for the Melmedex Study host: the data-transfer objects handed to the kinematic solver.
// Plain property bags.
using System.Collections.Generic;
using Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions;
using Melmedex.Asm.Services.DataTransferObjects.Common;
using Melmedex.Asm.Services.DataTransferObjects.Connections;
using Melmedex.Asm.Services.DataTransferObjects.Proxies.Kinematic;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;

namespace Melmedex.Asm.Services.DataTransferObjects
{
    public class PhysicsDataContainer
    {
        public string ProductVersion { get; set; }
        public Dictionary<uint, PhysicsOptionData> PhysicsOptions { get; set; } = new();
        public Dictionary<int, ContactBehaviorData> ContactBehaviors { get; set; } = new();
        public Dictionary<uint, ContactData> Contacts { get; set; } = new();
        public Dictionary<uint, JointBehaviorData> JointBehaviors { get; set; } = new();
        public Dictionary<uint, JointData> Joints { get; set; } = new();
        public Dictionary<uint, ConstraintData> Constraints { get; set; } = new();
        public Dictionary<int, MaterialAssignmentData> MaterialAssignments { get; set; } = new();
        public Dictionary<uint, ReferenceFrameData> ReferenceFrames { get; set; } = new();
        public Dictionary<uint, KinematicBodyData> BodyDatas { get; set; } = new();
    }

    public class PartTransformData
    {
        public uint PartId { get; set; }
        public double[] TransformRow1 { get; set; }
        public double[] TransformRow2 { get; set; }
        public double[] TransformRow3 { get; set; }
        public double[] TransformRow4 { get; set; }
    }

    public class SolidModelingOptionsData
    {
        public string BrickIntegrationType { get; set; }
        public string Formulation { get; set; }
    }

    public class PhysicsOptionData
    {
        public uint Id { get; set; }
        public string DisplayText { get; set; }
        public string IdealizationType { get; set; }
        public string ModeledAs { get; set; }
        public LocationData Location { get; set; }
        public ReferenceFrameData RelativeTo { get; set; }
        public string Stiffness { get; set; }
        public SolidModelingOptionsData SolidModelingOptions { get; set; }
        public List<PartTransformData> PartTransforms { get; set; }
    }

    public class MaterialPropertyData
    {
        public string PropertyName { get; set; }
        public ExpressionData PropertyValue { get; set; }
    }

    public class MaterialAssignmentData
    {
        public int Id { get; set; }
        public string MaterialId { get; set; }
        public LocationData Location { get; set; }
        public List<string> BodyTransferIds { get; set; }
        public List<MaterialPropertyData> Properties { get; set; }
    }
}

namespace Melmedex.Asm.Services.DataTransferObjects.Common
{
    public class ReferenceData
    {
        public ulong ReferenceId { get; set; }
        public ulong PartId { get; set; }
    }

    public class LocationData
    {
        public List<ReferenceData> References { get; set; } = new();
    }

    public class QuantityData
    {
        public double Value { get; set; }
        public string Unit { get; set; }
    }

    public class ExpressionData
    {
        public QuantityData Value { get; set; }
    }

    public class ReferenceFrameData
    {
        public uint Id { get; set; }
        public double[] Origin { get; set; }
        public double[] XAxis { get; set; }
        public double[] YAxis { get; set; }
        public double[] ZAxis { get; set; }
    }
}

namespace Melmedex.Asm.Services.DataTransferObjects.Proxies.Kinematic
{
    public class KinematicBodyData
    {
        public uint BodyId { get; set; }
        public QuantityData Volume { get; set; }
        public double[] BoxMin { get; set; }
        public double[] BoxMax { get; set; }
        public QuantityData MomentOfInertiaX { get; set; }
        public QuantityData MomentOfInertiaY { get; set; }
        public QuantityData MomentOfInertiaZ { get; set; }
        public double[] PrincipleXAxis { get; set; }
        public double[] PrincipleYAxis { get; set; }
        public double[] PrincipleZAxis { get; set; }
    }
}

namespace Melmedex.Asm.Services.DataTransferObjects.Connections
{
    public class ContactBehaviorData
    {
        public int Id { get; set; }
        public string DisplayText { get; set; }
        public string ContactType { get; set; }
    }

    public class ContactShellDirectionData
    {
        public string DetectionDirectionMethod { get; set; }
        public bool ReverseDirectionLoaction1 { get; set; }
        public bool ReverseDirectionLoaction2 { get; set; }
    }

    public class ContactData
    {
        public uint Id { get; set; }
        public string DisplayText { get; set; }
        public LocationData Location1 { get; set; }
        public LocationData Location2 { get; set; }
        public string CreationMethod { get; set; }
        public QuantityData AutoDetectionTolerance { get; set; }
        public ContactBehaviorData ContactBehaviorData { get; set; }
        public bool ApplySymmetry { get; set; }
        public bool OnShell { get; set; }
        public bool EdgeToEdge { get; set; }
        public bool FaceToFace { get; set; }
        public ContactShellDirectionData ShellDetectionData { get; set; }
    }

    public class GeneralJointData
    {
        public bool TranslationX { get; set; }
        public bool TranslationY { get; set; }
        public bool TranslationZ { get; set; }
        public GeneralJointRotation Rotation { get; set; }
    }

    public class JointBehaviorData
    {
        public uint Id { get; set; }
        public string DisplayText { get; set; }
        public JointType JointType { get; set; }
        public GeneralJointData JointFormulation { get; set; }
    }

    public class JointData
    {
        public uint Id { get; set; }
        public string DisplayText { get; set; }
        public bool IsGrounded { get; set; }
        public LocationData Location1 { get; set; }
        public LocationData Location2 { get; set; }
        public JointBehaviorData JointBehaviorData { get; set; }
        public ReferenceFrameData BaseReferenceFrame { get; set; }
        public ReferenceFrameData MobileReferenceFrame { get; set; }
    }
}

namespace Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions
{
    public enum DegreeOfFreedom { TranslationX, TranslationY, TranslationZ, RotationX, RotationY, RotationZ }

    public class ConstraintData
    {
        public uint Id { get; set; }
        public string DisplayText { get; set; }
        public LocationData Location { get; set; }
        public Dictionary<int, double?> BCStatus { get; set; }
    }

    public class SupportData : ConstraintData
    {
        public ReferenceFrameData ReferenceFrame { get; set; }
        public string SupportType { get; set; }
        public List<DegreeOfFreedom> FixedDOFs { get; set; }
    }

    public class VectorData
    {
        public ExpressionData Magnitude { get; set; }
        public double[] Direction { get; set; }
    }

    public class OriginatingPointData
    {
        public double[] Location { get; set; }
        public string Unit { get; set; }
    }

    public class DisplacementData : ConstraintData
    {
        public DisplacementType Specify { get; set; }
        public ReferenceFrameData ReferenceFrame { get; set; }
        public ExpressionData TranslationX { get; set; }
        public ExpressionData TranslationY { get; set; }
        public ExpressionData TranslationZ { get; set; }
        public ExpressionData RotationX { get; set; }
        public ExpressionData RotationY { get; set; }
        public ExpressionData RotationZ { get; set; }
        public VectorData Vector { get; set; }
        public bool IsAngular { get; set; }
        public bool AppliedRemotely { get; set; }
        public OriginatingPointData OriginatingPoint { get; set; }
    }
}
