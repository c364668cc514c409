// Stand-in for the Melmedex Study host: the assembly data model (mechanical physics options, joints and
// joint behaviours, contacts, supports and displacements, idealizations). It holds what it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Expressions;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Specs;

namespace Melmedex.Study.Asm.DataModel
{
    public class MechanicalPhysicsOptions : UserObject
    {
        public string IdealizationType { get; set; }
        public string ModeledAs { get; set; }
        public LocationSet Location { get; set; } = new();
        public ReferenceFrame RelativeTo { get; set; }
        public string Stiffness { get; set; }
    }
}

namespace Melmedex.Study.Asm.DataModel.Idealizations
{
    public class SolidModelingOptions : ExtensionObject
    {
        public string BrickIntegrationType { get; set; }
        public string Formulation { get; set; }
    }
}

namespace Melmedex.Study.Asm.DataModel.Interfaces
{
    public interface ISupportRemoteApplication
    {
        Point3DUnited OriginatingPoint { get; }
    }
}

namespace Melmedex.Study.Asm.DataModel.Connections
{
    public enum JointType { Revolute, Slider, Cylindrical, Spherical, General }

    public enum GeneralJointRotation { None, FreeX, FreeY, FreeZ, FreeAll }

    /// <summary>The DOFs ("Translation X" ... "Rotation Z") that each joint type frees.</summary>
    public static class JointDegreesOfFreedom
    {
        public static readonly string[] All = { "Translation X", "Translation Y", "Translation Z", "Rotation X", "Rotation Y", "Rotation Z" };

        public static string[] Free(JointType type, bool translationX = false, bool translationY = false, bool translationZ = false,
            GeneralJointRotation rotation = GeneralJointRotation.None) => type switch
        {
            JointType.Revolute => new[] { "Rotation Z" },
            JointType.Slider => new[] { "Translation X" },
            JointType.Cylindrical => new[] { "Translation Z", "Rotation Z" },
            JointType.Spherical => new[] { "Rotation X", "Rotation Y", "Rotation Z" },
            JointType.General => All.Where((dof, i) => new[]
            {
                translationX, translationY, translationZ,
                rotation is GeneralJointRotation.FreeX or GeneralJointRotation.FreeAll,
                rotation is GeneralJointRotation.FreeY or GeneralJointRotation.FreeAll,
                rotation is GeneralJointRotation.FreeZ or GeneralJointRotation.FreeAll
            }[i]).ToArray(),
            _ => Array.Empty<string>()
        };
    }

    public class GeneralJointDOFs
    {
        public bool TranslationX { get; set; }
        public bool TranslationY { get; set; }
        public bool TranslationZ { get; set; }
        public GeneralJointRotation Rotation { get; set; }
    }

    [ExtensionForBehaviors(typeof(JointBehavior))]
    public class GeneralJoint : ExtensionObject
    {
        public GeneralJointDOFs JointDOFs { get; set; } = new();
    }

    public class JointBehavior : UserObject
    {
        public JointType JointType { get; set; }

        public bool CanTranslateX() => IsFree("Translation X");
        public bool CanTranslateY() => IsFree("Translation Y");
        public bool CanTranslateZ() => IsFree("Translation Z");
        public bool CanRotateX() => IsFree("Rotation X");
        public bool CanRotateY() => IsFree("Rotation Y");
        public bool CanRotateZ() => IsFree("Rotation Z");

        public bool HasAllRotationalDOFs() => CanRotateX() && CanRotateY() && CanRotateZ();

        private bool IsFree(string dof)
        {
            var dofs = GetExtensionByType<GeneralJoint>()?.JointDOFs ?? new GeneralJointDOFs();
            return JointDegreesOfFreedom.Free(JointType, dofs.TranslationX, dofs.TranslationY, dofs.TranslationZ, dofs.Rotation).Contains(dof);
        }
    }

    /// <summary>A joint; its own settable properties report their changes to the host's rules.</summary>
    public class Joint : UserObject
    {
        private UserObject _behavior;
        private LocationSet _location1 = new();
        private LocationSet _location2 = new();

        public UserObject Behavior
        {
            get => _behavior;
            set => SetPropertyAndFireEvent(ref _behavior, value, () => Behavior);
        }

        public LocationSet Location1
        {
            get => _location1;
            set => SetPropertyAndFireEvent(ref _location1, value, () => Location1);
        }

        public LocationSet Location2
        {
            get => _location2;
            set => SetPropertyAndFireEvent(ref _location2, value, () => Location2);
        }
    }

    public class InitialReferenceFrames : ExtensionObject
    {
        public ReferenceFrame Base { get; set; }
        public ReferenceFrame Mobile { get; set; }
    }

    public class ContactBehavior : UserObject
    {
        public string ContactType { get; set; }
    }

    public class Contact : UserObject
    {
        public UserObject Behavior { get; set; }
        public LocationSet Location1 { get; set; } = new();
        public LocationSet Location2 { get; set; } = new();
        public string CreationMode { get; set; }
    }

    public class InterfaceGenerator : UserObject
    {
        public Quantity UsedAutoDetectTolerance { get; set; }
    }

    public class ContactProperties : ExtensionObject
    {
        public bool ApplySymmetry { get; set; }
        public bool OnShell { get; set; }
        public bool EdgeToEdge { get; set; }
        public bool FaceToFace { get; set; }

        public bool IsContactOnShell() => OnShell;
        public bool IsEdgeToEdgeContact() => EdgeToEdge;
        public bool IsFaceToFaceContact() => FaceToFace;
    }

    public class ContactDetectionDirection : ExtensionObject
    {
        public string DetectionDirectionMethod { get; set; }
        public bool ReverseDirectionLoaction1 { get; set; }
        public bool ReverseDirectionLoaction2 { get; set; }
    }
}

namespace Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints
{
    using Melmedex.Study.Asm.DataModel.Interfaces;

    public enum DisplacementType { Individual, ByVector }

    public abstract class Constraint : UserObject
    {
        public LocationSet Location { get; set; } = new();
    }

    public class Acceleration : Constraint { }

    public class AngularAcceleration : Constraint { }

    public class AngularVelocity : Constraint { }

    public class Ground : Constraint { }

    public class Support : Constraint
    {
        public ReferenceFrame RelativeTo { get; set; }
        public string SupportType { get; set; }
        public List<string> FixedDOFs { get; set; } = new(Connections.JointDegreesOfFreedom.All);
    }

    /// <summary>Components given individually; a null component is free.</summary>
    [ExtensionForBehaviors(typeof(Displacement))]
    public class TranslationRotation : ExtensionObject
    {
        public Expression<Quantity> TranslationX { get; set; }
        public Expression<Quantity> TranslationY { get; set; }
        public Expression<Quantity> TranslationZ { get; set; }
        public Expression<Quantity> RotationX { get; set; }
        public Expression<Quantity> RotationY { get; set; }
        public Expression<Quantity> RotationZ { get; set; }

        public bool Contains(string dof) => HasProperty(dof.Replace(" ", ""));

        public bool IsFree(string dof) => GetProperty(dof.Replace(" ", "")) == null;
    }

    public class DisplacementByVector : ExtensionObject
    {
        public Expression<Quantity> Magnitude { get; set; }
        public Vector3D Direction { get; set; }
    }

    public class Displacement : Constraint, ISupportRemoteApplication
    {
        public DisplacementType Specify { get; set; }
        public ReferenceFrame ReferenceFrame { get; set; }
        public bool AppliedRemotely { get; set; }
        public Point3DUnited OriginatingPoint { get; set; }

        public ReferenceFrame GetReferenceFrame(int index) => ReferenceFrame;

        public bool IsAngular()
        {
            var components = GetExtensionByType<TranslationRotation>();
            return Specify == DisplacementType.Individual && components != null &&
                   new[] { "Rotation X", "Rotation Y", "Rotation Z" }.Any(dof => !components.IsFree(dof));
        }
    }
}
