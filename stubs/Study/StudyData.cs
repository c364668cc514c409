// Stand-in for the Melmedex Study host: the study's data (physics definition and its execution scope,
// locations, geometry model with parts and body references, reference frames, solution steps,
// solver settings, material assignments). It holds what it is given and answers from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Asm.Services.DataTransferObjects;
using Melmedex.Asm.Services.DataTransferObjects.Common;
using Melmedex.Core.Expressions;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.SolverManager;

namespace Melmedex.Study.Core.Common
{
    [Flags]
    public enum GetObjectsFlags
    {
        None = 0,
        Recursive = 1,
        IncludeSuppressed = 2,
        UnlimitedSameTypeRef = 4
    }

    public enum CalculationType { StaticGeneral, Transient, DropTest, Harmonic, Modal }

    /// <summary>A physics definition; it is the execution scope of every object below it.</summary>
    public class PhysicsDefinition : UserObject, IExecutionScope
    {
        public CalculationType CalculationType { get; set; } = CalculationType.StaticGeneral;

        public Geometry.Model InputModel { get; set; }

        public SolverSettings GetSolverSettings() => GetChildObjects<SolverSettings>(GetObjectsFlags.Recursive).FirstOrDefault();

        public IEnumerable<T> GetObjects<T>() => GetChildObjects<T>(GetObjectsFlags.Recursive);

        public Geometry.Model GetInputModel() => InputModel;
    }

    /// <summary>The references a location is made of, or ground.</summary>
    public class LocationSet
    {
        public LocationSet(params IWrapReference[] references) => References = references.ToList();

        public static LocationSet Ground => new() { IsGround = true };

        public List<IWrapReference> References { get; }

        public bool IsGround { get; init; }

        public IEnumerable<IWrapReference> GetReferences(Geometry.Model model, RecursionLevel recursion, bool includeSuppressed) => References;
    }
}

namespace Melmedex.Study.Core.Common.Interfaces
{
    public interface IExecutionScope
    {
        PhysicsDefinition GetSolution();
        SolverSettings GetSolverSettings();
        IEnumerable<T> GetObjects<T>();
        Geometry.Model GetInputModel();
    }

    public static class IExecutionScopeExtensions
    {
        public static CalculationType GetCalculationType(this IExecutionScope executionScope) =>
            executionScope.GetSolution().CalculationType;
    }
}

namespace Melmedex.Study.Core.Common.InterfaceConditions
{
    // Imported by the module, nothing used from it; a namespace exists for the compiler only through a type.
    internal static class NamespaceDeclaration
    {
    }
}

namespace Melmedex.Study.Core.Common.Geometry
{
    /// <summary>The geometry model: its parts (model components) are its children.</summary>
    public class Model : UserObject
    {
        public UnitSystem UnitSystem { get; set; } = UnitSystem.SI;

        public uint ModelID => DatabaseId;

        public ModelConfiguration GetConfiguration(string configurationName) => new();

        public ModelComponent GetComponentForReference(IWrapReference reference) =>
            GetChildObjects<ModelComponent>(GetObjectsFlags.Recursive | GetObjectsFlags.IncludeSuppressed)
                .FirstOrDefault(component => component.Reference.Id == reference.Id);
    }

    /// <summary>A part of the geometry model, placed by its current transform (translation in m).</summary>
    public class ModelComponent : UserObject
    {
        public IWrapReference Reference { get; set; }

        public Transform4x4 CurrentTransform { get; set; } = new Transform4x4();

        public Guid TransferId { get; } = Guid.NewGuid();

        public Transform4x4 GetCurrentTransform() => CurrentTransform;
    }

    public class ModelConfiguration
    {
        public ModelTopologyQuery ModelTopologyQuery { get; } = new();
    }

    /// <summary>Answers a body's mass properties from the body reference that holds them.</summary>
    public class ModelTopologyQuery
    {
        public BoxMinMax GetBoundingBox(IWrapTopologicalReference reference) => ((BodyReference)reference).BoundingBox;

        public double[] GetPrincipalMomentsOfInertia(IWrapTopologicalReference reference) => ((BodyReference)reference).PrincipalMoments;

        public IEnumerable<Vector3D> GetPrincipalAxesOfInertia(IWrapTopologicalReference reference) => ((BodyReference)reference).PrincipalAxes;
    }

    /// <summary>A body of a part, with its mass properties (in the model's units).</summary>
    public class BodyReference : IWrapGeometryReference, IWrapTopologicalReference, IWrapRefMassProperties
    {
        public ulong Id { get; init; }
        public ulong PartId { get; init; }
        public WrappedTopologyType TopologyType => WrappedTopologyType.Body;
        public double Volume { get; init; }
        public BoxMinMax BoundingBox { get; init; }
        public double[] PrincipalMoments { get; init; }
        public Vector3D[] PrincipalAxes { get; init; }

        public double GetVolume(uint modelId) => Volume;
    }
}

namespace Melmedex.Study.Core.Common.ReferenceFrames
{
    /// <summary>A coordinate frame: origin (m) and unit axes.</summary>
    public class ReferenceFrame : UserObject
    {
        public Vector3D Origin { get; set; } = new();
        public Vector3D XAxis { get; set; } = new(1, 0, 0);
        public Vector3D YAxis { get; set; } = new(0, 1, 0);
        public Vector3D ZAxis { get; set; } = new(0, 0, 1);
    }
}

namespace Melmedex.Study.Core.Common.SimulationStep
{
    /// <summary>Which objects a group of a step holds, which are suppressed or locked, and their factor.</summary>
    public class StatusGroup
    {
        public List<UserObject> Members { get; } = new();
        public HashSet<UserObject> Suppressed { get; } = new();
        public HashSet<UserObject> Locked { get; } = new();
        public double Factor { get; set; } = 1.0;

        public bool IsUserObjectSuppressed(UserObject item) => Suppressed.Contains(item);

        public bool IsUserObjectLocked(UserObject item) => Locked.Contains(item);
    }

    public class SolutionStep : UserObject
    {
        public List<StatusGroup> Groups { get; } = new();

        public static IEnumerable<SolutionStep> GetSolutionStepsOrdered(IExecutionScope executionScope) =>
            executionScope.GetObjects<SolutionStep>();

        public IEnumerable<StatusGroup> GetAllGroups() => Groups;

        public StatusGroup GetActiveStatusGroup(UserObject item) => Groups.FirstOrDefault(group => group.Members.Contains(item));

        public double GetFactorForStep(UserObject item) => GetActiveStatusGroup(item)?.Factor ?? 1.0;
    }
}

namespace Melmedex.Study.Core.SolverManager
{
    public class SolverSettings : UserObject
    {
        public string GetPhysicsFilesDirectory() => System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"physics-{DatabaseId}");
    }
}

namespace Melmedex.Study.Core.SolverManager.Rules
{
    // Imported by the module, nothing used from it; a namespace exists for the compiler only through a type.
    internal static class NamespaceDeclaration
    {
    }
}


namespace Melmedex.Study.Core.ReferenceManager.Contracts
{
    public interface IWrapReference
    {
        ulong Id { get; }
    }

    public interface IWrapGeometryReference : IWrapReference
    {
        ulong PartId { get; }
        WrappedTopologyType TopologyType { get; }
    }

    public interface IWrapTopologicalReference : IWrapReference
    {
    }

    public interface IWrapRefMassProperties
    {
        double GetVolume(uint modelId);
    }
}

namespace Melmedex.Study.Core.ReferenceManager.Contracts.Enums
{
    public enum RecursionLevel { UnlimitedSameTypeRef }

    public enum WrappedTopologyType { Body }
}

namespace Melmedex.Study.Core.ExtensionMethods
{
    public static class ReferenceExtensions
    {
        public static ReferenceData CreateReferenceData(this IWrapReference reference, IExecutionScope executionScope) => new()
        {
            ReferenceId = reference.Id,
            PartId = (reference as IWrapGeometryReference)?.PartId ?? 0
        };
    }
}

namespace Melmedex.Study.Core.Materials
{
    /// <summary>The material's models (density, ...) as extensions.</summary>
    public class MaterialAtState : UserObject
    {
    }

    public class MaterialAssignment : UserObject
    {
        public UserObject Material { get; set; }

        public LocationSet Location { get; set; } = new();

        public MaterialAtState MaterialAtState { get; } = new();

        public IEnumerable<MechanicalPhysicsOptions> GetPhysicsRegionsInSameScopeAndAnywhereInLocation() =>
            GetExecutionScope().GetObjects<MechanicalPhysicsOptions>().Where(physics =>
                physics.Location.References.Any(r => Location.References.Any(l => l.Id == r.Id)));
    }
}

namespace Melmedex.Study.Core.Materials.MaterialProperties
{
    public abstract class MaterialModel : ExtensionObject
    {
    }

    public abstract class MaterialModelWithDependents : MaterialModel
    {
    }

    public class Density : MaterialModelWithDependents
    {
        public Expression<Quantity> Magnitude { get; set; }
    }
}
