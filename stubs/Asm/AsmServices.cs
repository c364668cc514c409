// Stand-in for the Melmedex Study host: the assembly services' conversions (objects to data-transfer
// objects), connection and reference helpers, and validity predicates. Each copies from what it is given.
using System.Collections.Generic;
using System.Linq;
using Melmedex.Asm.Services.DataTransferObjects;
using Melmedex.Asm.Services.DataTransferObjects.Common;
using Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions;
using Melmedex.Core.Expressions;
using Melmedex.Core.Units;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.DataModel.Interfaces;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;

namespace Melmedex.Study.Asm.Services.Utilities
{
    public static class DTOConversionUtilities
    {
        public static QuantityData CreateQuantityData(Quantity quantity) =>
            quantity == null ? null : new QuantityData { Value = quantity.Value, Unit = quantity.Unit };

        public static ExpressionData CreateExpressionData(Expression<Quantity> expression) =>
            expression == null ? null : new ExpressionData { Value = CreateQuantityData(expression.Value) };

        public static LocationData CreateLocationData(IExecutionScope executionScope, LocationSet location) => new()
        {
            References = location.References.Select(reference => reference.CreateReferenceData(executionScope)).ToList()
        };

        public static ReferenceFrameData CreateReferenceFrameData(ReferenceFrame frame) => frame == null ? null : new ReferenceFrameData
        {
            Id = frame.DatabaseId,
            Origin = frame.Origin.VectorToArray(),
            XAxis = frame.XAxis.VectorToArray(),
            YAxis = frame.YAxis.VectorToArray(),
            ZAxis = frame.ZAxis.VectorToArray()
        };

        public static VectorData CreateVectorData(DisplacementByVector vector) => new()
        {
            Magnitude = CreateExpressionData(vector.Magnitude),
            Direction = vector.Direction.VectorToArray()
        };

        public static OriginatingPointData CreateOriginatingPointData(ISupportRemoteApplication remote) => new()
        {
            Location = remote.OriginatingPoint.ToDoubleValueArray(),
            Unit = remote.OriginatingPoint.Unit
        };
    }

    public static class ConnectionUtilities
    {
        public static bool IsGroundedLocation(Joint joint, int locationIndex) =>
            (locationIndex == 0 ? joint.Location1 : joint.Location2).IsGround;
    }

    public static class AsmReferenceHelper
    {
        /// <summary>The parts of the input model that the physics options' location holds.</summary>
        public static IEnumerable<ModelComponent> GetAssociatedParts(MechanicalPhysicsOptions physicsOptions, IExecutionScope executionScope)
        {
            var model = executionScope.GetInputModel();
            return physicsOptions.Location.GetReferences(model, RecursionLevel.UnlimitedSameTypeRef, true)
                .Select(model.GetComponentForReference).Where(component => component != null);
        }
    }
}

namespace Melmedex.Study.Asm.Services.Rules
{
    public static class ASMValidityRules
    {
        public static readonly System.Predicate<UserObject> IsJoint = item => item is Joint;
    }
}
