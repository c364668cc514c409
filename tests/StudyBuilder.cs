/*
 * Builds a test study through the Simulation API, then gives tests helpers to add joints and
 * supports and to read the kinematic extensions. The constructor sets process-wide state (the SI
 * user unit system and a feature flag). It then creates one model with its parts, one physics
 * definition, and an interactive part transform. Tests create a builder, call AddJoint or
 * AddSupport with 1-based part numbers, and read Manager, Controls or PartTransform. Test
 * parallelization is off for the whole assembly, so no two tests touch that shared state at the
 * same time.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices;
using Melmedex.Study.Asm.KinematicServices.DataModel;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Study.Asm.KinematicServices.Tests
{
    /// <summary>A study as the host builds it: parts 0.2 m apart along X, one physics definition, the module loaded.</summary>
    internal class StudyBuilder
    {
        public const string Feature = "AIM.InteractiveKinematics";

        public Simulation Study { get; } = new();
        public Model Model { get; }
        public PhysicsDefinition Physics { get; }
        public List<BodyReference> Parts { get; } = new();

        public StudyBuilder(int parts = 2, bool loadModule = true, CalculationType calculationType = CalculationType.StaticGeneral)
        {
            UnitsManager.UserUnitSystem = UnitSystem.SI;
            Features.Current.SetFeatureState(Feature, true);
            if (loadModule)
            {
                KinematicServicesModule.Initialize(Study.StateProvider);
            }

            Model = Study.Add(new Model());
            for (var i = 1; i <= parts; i++)
            {
                // For i = 2, this gives Id 102, PartId 2, Volume 2e-4, a box from (0.2, 0, 0) to
                // (0.4, 0.1, 0.1) and moments 2, 4, 6. Because of the offset of 100, body Ids
                // never equal the PartIds.
                var body = new BodyReference
                {
                    Id = (ulong)(100 + i), PartId = (ulong)i, Volume = 1e-4 * i,
                    BoundingBox = new BoxMinMax(new Vector3D(0.2 * (i - 1), 0, 0), new Vector3D(0.2 * i, 0.1, 0.1)),
                    PrincipalMoments = new[] { 1.0 * i, 2.0 * i, 3.0 * i },
                    PrincipalAxes = new[] { new Vector3D(0, 1, 0), new Vector3D(1, 0, 0), new Vector3D(0, 0, 1) }
                };
                // The component's translation equals the lower X corner of the part's box, so the
                // placement agrees with the bounding box.
                Study.Add(new ModelComponent
                {
                    Reference = body,
                    CurrentTransform = Transform4x4.FromQuaternionAndTranslation(new Quaternion(), new Vector3D(0.2 * (i - 1), 0, 0))
                }, Model);
                Parts.Add(body);
            }

            Physics = Study.Add(new PhysicsDefinition { InputModel = Model, CalculationType = calculationType });
            Study.Add(new SolverSettings(), Physics);
            // The mechanical options cover every created part, not only the parts that have
            // joints.
            Study.Add(new MechanicalPhysicsOptions { Location = new LocationSet(Parts.ToArray()) }, Physics);
            Study.Add(new InteractivePartTransform(), Physics);
        }

        public InteractiveJointManagerExtension Manager => Physics.GetExtensionByType<InteractiveJointManagerExtension>();

        /// <summary>A joint from part <paramref name="first"/> (ground when null) to part <paramref name="second"/>.</summary>
        public Joint AddJoint(JointType type, int? first, int second, Vector3D origin = null, Vector3D xAxis = null, Vector3D yAxis = null,
            GeneralJointDOFs generalDofs = null)
        {
            // The behavior is added first so the joint below can reference it, and so its
            // GeneralJoint extension can take the DOFs.
            var behavior = Study.Add(new JointBehavior { JointType = type }, Physics);
            if (generalDofs != null)
            {
                behavior.GetExtensionByType<GeneralJoint>().JointDOFs = generalDofs;
            }

            var frame = Study.Add(new ReferenceFrame { Origin = origin ?? new Vector3D() }, Physics);
            // Axes are set only when xAxis is given, and Z is derived from X and Y. For X (1,0,0)
            // and Y (0,1,0), Z is (0,0,1).
            if (xAxis != null)
            {
                (frame.XAxis, frame.YAxis, frame.ZAxis) = (xAxis, yAxis, Cross(xAxis, yAxis));
            }

            // Part numbers are 1-based, and an index outside Parts throws. A null first makes the
            // joint attach to ground.
            var joint = new Joint
            {
                Behavior = behavior,
                Location1 = first is int part ? new LocationSet(Parts[part - 1]) : LocationSet.Ground,
                Location2 = new LocationSet(Parts[second - 1])
            };
            // The same frame serves as both base and mobile, so both sides start from one origin
            // and orientation.
            joint.AddExtensionObject(nameof(InitialReferenceFrames), new InitialReferenceFrames { Base = frame, Mobile = frame });
            return Study.Add(joint, Physics);
        }

        public Support AddSupport(int part) => Study.Add(new Support { Location = new LocationSet(Parts[part - 1]) }, Physics);

        public static InteractiveJointControlExtension Controls(Joint joint) => joint.GetExtensionByType<InteractiveJointControlExtension>();

        /// <summary>
        /// Single throws unless exactly one InteractivePartTransform exists under Physics, and the
        /// constructor adds one. The part argument is matched as a PartId, not a body Id.
        /// </summary>
        public InteractivePartTransformExtension PartTransform(int part) =>
            Physics.GetChildObjects<InteractivePartTransform>(GetObjectsFlags.Recursive).Single().FindPartTransformExtensions((ulong)part);

        public static void Near(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (var i = 0; i < expected.Length; i++)
            {
                // Each element must match to 6 decimal places. The length check above runs first,
                // so an array that is too short fails there and not with an index error.
                Assert.Equal(expected[i], actual[i], 6);
            }
        }

        private static Vector3D Cross(Vector3D a, Vector3D b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }
}
