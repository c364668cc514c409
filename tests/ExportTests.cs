/*
 * Checks that the kinematic export turns a study made with StudyBuilder into solver data: part
 * transforms, body mass properties, joints with their behaviours and reference frames, supports,
 * displacements, material assignments and contacts. Each test builds a small study, passes every
 * object found recursively under the physics definition to one of the KinematicsDTOUtilities
 * collectors, and compares the result field by field. Separate tests cover the per-step constraint
 * status, the by-vector form of a displacement, material assignments that lie outside the physics,
 * and a body reference that has no topology.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions;
using Melmedex.Core.Expressions;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.Common.SimulationStep;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.Materials;
using Melmedex.Study.Core.Materials.MaterialProperties;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Xunit;

namespace Melmedex.Study.Asm.KinematicServices.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// A reference that implements only IWrapReference, so it carries no part id
        /// (CreateReferenceData gives it part id 0) and has none of the mass properties a
        /// BodyReference holds.
        /// </summary>
        private class PlainReference : IWrapReference
        {
            public ulong Id { get; init; }
        }

        /// <summary>
        /// Wraps a length in metres as an expression, the form that displacement components and
        /// vector magnitudes take.
        /// </summary>
        private static Expression<Quantity> Metres(double value) => new(new Quantity(value, "m"));

        /// <summary>
        /// Runs only the constraint collector; its result is keyed by each constraint's DatabaseId.
        /// </summary>
        private static Dictionary<uint, ConstraintData> Constraints(StudyBuilder builder) =>
            KinematicsDTOUtilities.CollectConstraintDatas(builder.Physics.GetObjects<UserObject>());

        [Fact]
        public void StudyIsExportedToSolverData()
        {
            // One study exercises every exporter at once, so the counts asserted below (two
            // behaviours, three frames) depend on exactly these objects being added.
            var builder = new StudyBuilder();
            // A null first part grounds the joint, which the export reports as IsGrounded.
            var revolute = builder.AddJoint(JointType.Revolute, null, 1);
            var general = builder.AddJoint(JointType.General, 1, 2, new Vector3D(0.2, 0, 0),
                generalDofs: new GeneralJointDOFs { TranslationY = true, Rotation = GeneralJointRotation.FreeAll });
            var mobile = builder.Study.Add(new ReferenceFrame { Origin = new Vector3D(0.3, 0, 0) }, builder.Physics);
            // Giving the general joint its own mobile frame at x = 0.3 separates its mobile frame
            // from the base frame at its location, x = 0.2.
            general.GetExtensionByType<InitialReferenceFrames>().Mobile = mobile;
            var support = builder.AddSupport(1);
            // The DOFs are given as display strings and are expected back as DegreeOfFreedom
            // values in the same order.
            support.FixedDOFs = new List<string> { "Translation X", "Rotation Z" };
            var displacement = new Displacement { Location = new LocationSet(builder.Parts[1]) };
            // Only TranslationX is set, so the exported displacement should carry that one
            // component and leave the rest null.
            displacement.AddExtensionObject(nameof(TranslationRotation), new TranslationRotation { TranslationX = Metres(0.01) });
            builder.Study.Add(displacement, builder.Physics);
            var material = builder.Study.Add(new UserObject { Name = "Steel" });
            var assignment = new MaterialAssignment { Material = material, Location = new LocationSet(builder.Parts[1]) };
            // The density is attached as an extension of the material state; the export is
            // expected to turn it into one property named Density.
            assignment.MaterialAtState.AddExtensionObject(nameof(Density), new Density { Magnitude = new(new Quantity(7850, "kg m^-3")) });
            builder.Study.Add(assignment, builder.Physics);
            // The contact is added under this generator rather than under the physics, and its
            // auto-detection tolerance is expected to come from the generator.
            var generator = builder.Study.Add(new InterfaceGenerator { UsedAutoDetectTolerance = new Quantity(1, "mm") }, builder.Physics);
            var contact = new Contact { Location1 = new LocationSet(builder.Parts[0]), Location2 = new LocationSet(builder.Parts[1]) };
            contact.Behavior = builder.Study.Add(new ContactBehavior { ContactType = "Frictionless" }, builder.Physics);
            contact.AddExtensionObject(nameof(ContactProperties), new ContactProperties { FaceToFace = true });
            contact.GetExtensionByType<ContactProperties>().AddExtensionObject(nameof(ContactDetectionDirection),
                new ContactDetectionDirection { DetectionDirectionMethod = "Normal", ReverseDirectionLoaction2 = true });
            builder.Study.Add(contact, generator);

            var data = KinematicsDTOUtilities.GenerateDTOs(builder.Physics.GetObjects<UserObject>());

            Assert.False(string.IsNullOrEmpty(data.ProductVersion));
            // Single also checks that the study has exactly one physics options entry; part 2's
            // first transform row ends in 0.2, its x translation.
            var partTransforms = data.PhysicsOptions.Values.Single().PartTransforms;
            Assert.Equal(new uint[] { 1, 2 }, partTransforms.Select(p => p.PartId));
            Assert.Equal(new double[] { 1, 0, 0, 0.2 }, partTransforms[1].TransformRow1);

            // 102 is the body id the builder gives the body that these mass-property checks use.
            var body = data.BodyDatas[102];
            Assert.Equal((2e-4, "m^3"), (body.Volume.Value, body.Volume.Unit));
            Assert.Equal(new[] { 0.4, 0.1, 0.1 }, body.BoxMax);
            Assert.Equal((6.0, "kg m^2"), (body.MomentOfInertiaZ.Value, body.MomentOfInertiaZ.Unit));
            Assert.Equal(new double[] { 0, 1, 0 }, body.PrincipleXAxis);

            var revoluteData = data.Joints[revolute.DatabaseId];
            Assert.True(revoluteData.IsGrounded);
            Assert.Equal(JointType.Revolute, revoluteData.JointBehaviorData.JointType);
            // The revolute joint has no separate mobile frame, so base and mobile must be the same
            // exported object.
            Assert.Same(revoluteData.BaseReferenceFrame, revoluteData.MobileReferenceFrame);
            var generalData = data.Joints[general.DatabaseId];
            Assert.False(generalData.IsGrounded);
            Assert.Equal(2UL, generalData.Location2.References.Single().PartId);
            Assert.True(generalData.JointBehaviorData.JointFormulation.TranslationY);
            Assert.Equal(GeneralJointRotation.FreeAll, generalData.JointBehaviorData.JointFormulation.Rotation);
            Assert.Equal(new[] { 0.2, 0, 0 }, generalData.BaseReferenceFrame.Origin);
            Assert.Equal(new[] { 0.3, 0, 0 }, generalData.MobileReferenceFrame.Origin);
            Assert.Equal(2, data.JointBehaviors.Count);
            // Three frames: the single shared frame of the revolute joint, plus the general
            // joint's base frame at 0.2 and its mobile frame at 0.3.
            Assert.Equal(3, data.ReferenceFrames.Count);

            var supportData = Assert.IsType<SupportData>(data.Constraints[support.DatabaseId]);
            Assert.Equal(new[] { DegreeOfFreedom.TranslationX, DegreeOfFreedom.RotationZ }, supportData.FixedDOFs);
            var displacementData = Assert.IsType<DisplacementData>(data.Constraints[displacement.DatabaseId]);
            Assert.Equal(0.01, displacementData.TranslationX.Value.Value);
            Assert.Null(displacementData.TranslationY);

            var materialData = data.MaterialAssignments.Values.Single();
            Assert.False(string.IsNullOrEmpty(materialData.MaterialId));
            var density = Assert.Single(materialData.Properties);
            Assert.Equal(("Density", 7850.0), (density.PropertyName, density.PropertyValue.Value.Value));
            var block = builder.Model.GetComponentForReference(builder.Parts[1]);
            // Bodies are matched to the material through the TransferId of the model component
            // found for Parts[1].
            Assert.Equal(new[] { block.TransferId.ToString() }, materialData.BodyTransferIds);

            var contactData = data.Contacts[contact.DatabaseId];
            // The tolerance keeps the millimetre unit it was entered in rather than being
            // converted.
            Assert.Equal((1.0, "mm"), (contactData.AutoDetectionTolerance.Value, contactData.AutoDetectionTolerance.Unit));
            Assert.Equal("Frictionless", contactData.ContactBehaviorData.ContactType);
            Assert.True(contactData.FaceToFace);
            // The odd spelling Loaction2 is the property's real name.
            Assert.True(contactData.ShellDetectionData.ReverseDirectionLoaction2);
        }

        [Fact]
        public void ConstraintStatusFollowsEachSolutionStep()
        {
            var builder = new StudyBuilder();
            var support = builder.AddSupport(1);
            // Four steps, one per case: no group, suppressed, locked, and a scaled factor.
            var steps = Enumerable.Range(0, 4).Select(_ => builder.Study.Add(new SolutionStep(), builder.Physics)).ToList();
            var suppressed = new StatusGroup { Members = { support }, Suppressed = { support } };
            var locked = new StatusGroup { Members = { support }, Locked = { support } };
            steps[1].Groups.Add(suppressed);
            steps[2].Groups.Add(locked);
            steps[3].Groups.Add(new StatusGroup { Members = { support }, Factor = 0.5 });

            // BCStatus maps each step's id, cast to int, to the factor the constraint has in that
            // step.
            var status = Constraints(builder)[support.DatabaseId].BCStatus;

            // Step 0 has no group, so GetFactorForStep falls back to 1.0; the suppressed step 1 is
            // left out; the locked step 2 maps to null; step 3 takes its group factor 0.5.
            Assert.Equal(new Dictionary<int, double?>
            {
                { (int)steps[0].DatabaseId, 1.0 }, { (int)steps[2].DatabaseId, null }, { (int)steps[3].DatabaseId, 0.5 }
            }, status);
        }

        [Fact]
        public void DisplacementByVectorAppliedRemotelyAndSkippedConstraintTypes()
        {
            var builder = new StudyBuilder();
            // None of these four constraint types is expected in the export; the Single below
            // proves that only the displacement remains.
            foreach (var skipped in new Constraint[] { new Ground(), new Acceleration(), new AngularAcceleration(), new AngularVelocity() })
            {
                builder.Study.Add(skipped, builder.Physics);
            }
            var displacement = new Displacement
            {
                Specify = DisplacementType.ByVector, AppliedRemotely = true,
                OriginatingPoint = new Point3DUnited("mm", new[] { 1.0, 2, 3 })
            };
            // With Specify set to ByVector the displacement is read from this extension, so the
            // translation components stay null.
            displacement.AddExtensionObject(nameof(DisplacementByVector),
                new DisplacementByVector { Magnitude = Metres(0.02), Direction = new Vector3D(0, 0, 1) });
            builder.Study.Add(displacement, builder.Physics);

            var data = Assert.IsType<DisplacementData>(Assert.Single(Constraints(builder)).Value);

            Assert.Equal(0.02, data.Vector.Magnitude.Value.Value);
            Assert.Equal(new double[] { 0, 0, 1 }, data.Vector.Direction);
            Assert.Null(data.TranslationX);
            Assert.True(data.AppliedRemotely);
            // The originating point keeps its values and its millimetre unit without conversion.
            Assert.Equal(new[] { 1.0, 2, 3 }, data.OriginatingPoint.Location);
            Assert.Equal("mm", data.OriginatingPoint.Unit);
        }

        [Fact]
        public void MaterialAssignmentsOutsideThePhysicsAreLeftOutAndAMissingMaterialHasNoId()
        {
            var builder = new StudyBuilder();
            var withoutMaterial = builder.Study.Add(new MaterialAssignment { Location = new LocationSet(builder.Parts[0]) }, builder.Physics);
            // Id 999 matches no reference in the location of any MechanicalPhysicsOptions, so this
            // assignment has no physics region and is left out.
            builder.Study.Add(new MaterialAssignment { Location = new LocationSet(new PlainReference { Id = 999 }) }, builder.Physics);

            var data = Assert.Single(KinematicsDTOUtilities.CollectMaterialAssignmentDatas(builder.Physics.GetObjects<UserObject>()));

            Assert.Equal((int)withoutMaterial.DatabaseId, data.Key);
            // An assignment whose Material is null is still exported, with an empty MaterialId.
            Assert.Equal(string.Empty, data.Value.MaterialId);
        }

        [Fact]
        public void NonTopologicalBodyReferenceIsRejected()
        {
            var builder = new StudyBuilder();
            // Adds a reference that is not topological to the location of the physics options,
            // where body data is gathered.
            builder.Physics.GetChildObjects<MechanicalPhysicsOptions>(GetObjectsFlags.None).Single().Location.References
                .Add(new PlainReference { Id = 500 });

            // Collecting body data must fail with InvalidOperationException rather than skip the
            // reference or export it.
            Assert.Throws<InvalidOperationException>(() =>
                KinematicsDTOUtilities.CollectKinematicBodyDto(builder.Physics.GetObjects<UserObject>()));
        }
    }
}
