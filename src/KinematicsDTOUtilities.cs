/*
 * Converts a collection of user objects into one PhysicsDataContainer of transfer objects for a
 * kinematic solve. GenerateDTOs is the entry point: it filters the objects by type and calls one
 * Collect method per category, each returning a new dictionary keyed by an id. Contact and joint
 * behaviors are gathered first into dictionaries keyed by the behavior object itself, so that
 * every contact or joint using a behavior points at the same behavior data instance. For that
 * reason the behavior dictionaries must be built from the same user objects before
 * CollectContactDto and CollectJointDto run. All methods are static and share no state beyond
 * their arguments and the current project context used for material ids.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.Expressions;
using Melmedex.Core.Units;
using Melmedex.Utilities;
using Melmedex.Libraries.MathObjects;
using Melmedex.Asm.Services.DataTransferObjects;
using Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions;
using Melmedex.Asm.Services.DataTransferObjects.Common;
using Melmedex.Asm.Services.DataTransferObjects.Connections;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.DataModel.Idealizations;
using Melmedex.Study.Asm.DataModel.Interfaces;
using Melmedex.Study.Asm.Services.Utilities;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.Common.SimulationStep;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.Materials;
using Melmedex.Study.Core.Materials.MaterialProperties;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;

namespace Melmedex.Study.Asm.KinematicServices
{
    /// <summary>
    /// Stateless helpers; every public method can also be called on its own with any user object
    /// collection, and each returns freshly allocated dictionaries.
    /// </summary>
    public static class KinematicsDTOUtilities
    {
        /// <summary>
        /// Generates the DataContracts based on the UserObjects.
        /// </summary>
        /// <param name="userObjects">User Objects.</param>
        /// <returns>Core Data Contracts.</returns>
        public static PhysicsDataContainer GenerateDTOs(IEnumerable<UserObject> userObjects)
        {
            // Physics options are collected while the container is created. None of the later
            // collections depend on them.
            PhysicsDataContainer physicsDataContracts = new PhysicsDataContainer
            {
                ProductVersion = ApplicationConfiguration.DefaultConfiguration.VersionInfo.VersionString,
                PhysicsOptions = CollectPhysicsOptionsDto(userObjects),
            };
            // Behaviors must be collected before contacts, because CollectContactDto looks up each
            // contact's behavior in this dictionary by indexer and would throw
            // KeyNotFoundException for a behavior that is missing from it.
            var contactBehaviorToContactBehaviorData = CollectContactBehaviorDto(userObjects);
            var contactDatas = CollectContactDto(contactBehaviorToContactBehaviorData, userObjects);

            // The container keys behaviors by the data's int Id rather than by the behavior
            // object, so two behaviors with the same DatabaseId would make Add throw.
            foreach (var contactBehaviorData in contactBehaviorToContactBehaviorData.Values)
            {
                physicsDataContracts.ContactBehaviors.Add(contactBehaviorData.Id, contactBehaviorData);
            }

            physicsDataContracts.Contacts = contactDatas;            
            // Same two-phase pattern as for contacts: joint behavior data first, then joints that
            // reference it.
            var jointBehaviorToJointBehaviorData = CollectJointBehaviorDto(userObjects);
            var jointDatas = CollectJointDto(jointBehaviorToJointBehaviorData, userObjects);

            foreach (var jointBehaviorData in jointBehaviorToJointBehaviorData.Values)
            {
                physicsDataContracts.JointBehaviors.Add(jointBehaviorData.Id, jointBehaviorData);
            }

            physicsDataContracts.Joints = jointDatas;
            // The remaining collections are built independently of one another, so their order
            // here does not matter.
            physicsDataContracts.Constraints = CollectConstraintDatas(userObjects);
            physicsDataContracts.MaterialAssignments = CollectMaterialAssignmentDatas(userObjects);
            physicsDataContracts.ReferenceFrames = CollectReferenceFrameDto(userObjects);
            physicsDataContracts.BodyDatas = CollectKinematicBodyDto(userObjects);

            return physicsDataContracts;
        }

        /// <summary>
        /// Builds geometric and mass data for every body referenced by a mechanical physics option,
        /// keyed by the body reference id. Add throws if two physics options resolve to the same
        /// body reference.
        /// </summary>
        public static Dictionary<uint, Melmedex.Asm.Services.DataTransferObjects.Proxies.Kinematic.KinematicBodyData> CollectKinematicBodyDto(IEnumerable<UserObject> userObjects)
        {
            var kinematicBodyDatas = new Dictionary<uint, Melmedex.Asm.Services.DataTransferObjects.Proxies.Kinematic.KinematicBodyData>();

            foreach (var physicsOption in userObjects.OfType<MechanicalPhysicsOptions>())
            {
                // Options whose execution scope has no input model contribute nothing, rather than
                // failing.
                Model displayModel = physicsOption.GetExecutionScope().GetInputModel();
                if (displayModel != null)
                {
                    // The location is expanded into individual references in the input model,
                    // recursing through references of the same type.
                    var references = physicsOption.Location.GetReferences(displayModel, RecursionLevel.UnlimitedSameTypeRef, true);
                    foreach (var wrapReference in references)
                    {
                        var wrapTopReference = wrapReference as IWrapTopologicalReference;
                        if (wrapTopReference == null)
                        {
                            // Any resolved reference that is not topological aborts the whole
                            // collection, and that includes the bodies already gathered.
                            throw new InvalidOperationException();
                        }

                        var kinematicBodyData = new Melmedex.Asm.Services.DataTransferObjects.Proxies.Kinematic.KinematicBodyData();

                        // The reference id is narrowed to uint and serves both as the body id and
                        // as the dictionary key below.
                        kinematicBodyData.BodyId = (uint)wrapReference.Id;

                        var wrapMassProperties = wrapTopReference as IWrapRefMassProperties;
                        // Volume is only filled in when the reference exposes mass properties;
                        // otherwise the field keeps its default value.
                        if (wrapMassProperties != null)
                        {
                            double volume = wrapMassProperties.GetVolume(displayModel.ModelID);
                            // The unit string is looked up for the model's unit system by quantity
                            // name, so the numeric volume is labelled in the units it was computed
                            // in.
                            string volumeUnits = UnitsManager.GetQuantityUnitForUnitSystem(displayModel.UnitSystem, "Volume");
                            kinematicBodyData.Volume = DTOConversionUtilities.CreateQuantityData(new Quantity(volume, volumeUnits));

                        }

                        // One configuration is used for the bounding box, moments and axes, so all
                        // three come from the same topology query.
                        var modelConfiguration = displayModel.GetConfiguration(null);
                        BoxMinMax boundingBox = modelConfiguration.ModelTopologyQuery.GetBoundingBox(wrapTopReference);
                        kinematicBodyData.BoxMax = boundingBox.GetMaxCoord().VectorToArray();
                        kinematicBodyData.BoxMin = boundingBox.GetMinCoord().VectorToArray();

                        // The three principal moments are read by position: index 0 goes to X, 1
                        // to Y and 2 to Z, and all three share one unit.
                        var momentsOfInertia = modelConfiguration.ModelTopologyQuery.GetPrincipalMomentsOfInertia(wrapTopReference);
                        string momentsOfInertiaUnits = UnitsManager.GetQuantityUnitForUnitSystem(displayModel.UnitSystem, "Moment of Inertia of Mass");
                        kinematicBodyData.MomentOfInertiaX = DTOConversionUtilities.CreateQuantityData(new Quantity(momentsOfInertia[0], momentsOfInertiaUnits));
                        kinematicBodyData.MomentOfInertiaY = DTOConversionUtilities.CreateQuantityData(new Quantity(momentsOfInertia[1], momentsOfInertiaUnits));
                        kinematicBodyData.MomentOfInertiaZ = DTOConversionUtilities.CreateQuantityData(new Quantity(momentsOfInertia[2], momentsOfInertiaUnits));

                        // The axes are materialized once; ElementAt(0..2) then requires at least
                        // three axes and throws ArgumentOutOfRangeException otherwise.
                        var axes = modelConfiguration.ModelTopologyQuery.GetPrincipalAxesOfInertia(wrapTopReference).ToList();

                        kinematicBodyData.PrincipleXAxis = axes.ElementAt(0).VectorToArray();
                        kinematicBodyData.PrincipleYAxis = axes.ElementAt(1).VectorToArray();
                        kinematicBodyData.PrincipleZAxis = axes.ElementAt(2).VectorToArray();

                        // Add throws ArgumentException if the same reference id appears twice, for
                        // example when two options share a body.
                        kinematicBodyDatas.Add((uint)wrapReference.Id, kinematicBodyData);
                    }
                }
            }

            return kinematicBodyDatas;
        }

        /// <summary>
        /// Produces one PhysicsOptionData per mechanical physics option, keyed by DatabaseId. Each
        /// entry carries the idealization settings, the optional solid modeling options and the
        /// current 4x4 transform of every geometry reference in its location.
        /// </summary>
        public static Dictionary<uint, PhysicsOptionData> CollectPhysicsOptionsDto(IEnumerable<UserObject> userObjects)
        {
            var physicsOptions = new Dictionary<uint, PhysicsOptionData>();
            foreach (var physicsOption in userObjects.OfType<MechanicalPhysicsOptions>())
            {
                var physicsOptionData = new PhysicsOptionData();
                physicsOptionData.Id = physicsOption.DatabaseId;
                physicsOptionData.DisplayText = physicsOption.DisplayText;

                physicsOptionData.IdealizationType = physicsOption.IdealizationType;
                physicsOptionData.ModeledAs = physicsOption.ModeledAs;
                physicsOptionData.Location = DTOConversionUtilities.CreateLocationData(
                    physicsOption.GetExecutionScope(), physicsOption.Location);
                physicsOptionData.RelativeTo = DTOConversionUtilities.CreateReferenceFrameData(physicsOption.RelativeTo);
                physicsOptionData.Stiffness = physicsOption.Stiffness;

                // Solid options are exported only when the extension exists; otherwise
                // SolidModelingOptions keeps its default value.
                var solidOption = physicsOption.GetExtensionByType<SolidModelingOptions>();
                if (solidOption != null)
                {
                    var solidOptionData = new SolidModelingOptionsData();
                    solidOptionData.BrickIntegrationType = solidOption.BrickIntegrationType;
                    solidOptionData.Formulation = solidOption.Formulation;

                    physicsOptionData.SolidModelingOptions = solidOptionData;
                }

                //transform
                var locationSet = physicsOption.Location;
                // The same input model is used to resolve references and to find each reference's
                // component for the transform.
                Model displayModel = physicsOption.GetExecutionScope().GetInputModel();
                // PartTransforms is always a non-null list, and it is empty when the location
                // yields no geometry references.
                physicsOptionData.PartTransforms = new List<PartTransformData>();
                foreach (var wrapReference in locationSet.GetReferences(displayModel, RecursionLevel.UnlimitedSameTypeRef, true))
                {
                    // References that are not geometry references are skipped without an error.
                    var geomRef = wrapReference as IWrapGeometryReference;
                    if (geomRef != null)
                    {
                        var dataId = (uint)geomRef.PartId;
                        // The component's current transform is flattened row by row, so
                        // TransformRow1 holds aMatrix[0,0], [0,1], [0,2] and [0,3], and so on
                        // through row 4.
                        var aMatrix = displayModel.GetComponentForReference(wrapReference).GetCurrentTransform().GetTransformAsMatrix();
                        PartTransformData pt = new PartTransformData
                        {
                            PartId = dataId,
                            TransformRow1 = new double[] { aMatrix[0, 0], aMatrix[0, 1], aMatrix[0, 2], aMatrix[0, 3] },
                            TransformRow2 = new double[] { aMatrix[1, 0], aMatrix[1, 1], aMatrix[1, 2], aMatrix[1, 3] },
                            TransformRow3 = new double[] { aMatrix[2, 0], aMatrix[2, 1], aMatrix[2, 2], aMatrix[2, 3] },
                            TransformRow4 = new double[] { aMatrix[3, 0], aMatrix[3, 1], aMatrix[3, 2], aMatrix[3, 3] }
                        };
                        // A list is used, so several references with the same PartId each add
                        // their own entry.
                        physicsOptionData.PartTransforms.Add(pt);
                    }

                }

                // Add throws if two options share a DatabaseId.
                physicsOptions.Add(physicsOptionData.Id, physicsOptionData);
            }

            return physicsOptions;
        }

        /// <summary>
        /// Creates a collection of ContactBehaviorDataContracts from the list of objects.
        /// </summary>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The contact behavior data that needs to be written.</returns>
        public static Dictionary<ContactBehavior, ContactBehaviorData> CollectContactBehaviorDto(IEnumerable<UserObject> userObjects)
        {
            // Keys are behavior objects, which lets CollectContactDto find the data for a
            // contact's behavior without comparing ids.
            var contactBehaviorToContactBehaviorData = new Dictionary<ContactBehavior, ContactBehaviorData>();

            var contacts = userObjects.OfType<Contact>().ToList();
            // The set removes duplicates, so a behavior shared by many contacts gets exactly one
            // data object.
            var contactBehaviors = new HashSet<ContactBehavior>();

            foreach (var contact in contacts)
            {
                // Contacts whose behavior is not a ContactBehavior add nothing here, and
                // CollectContactDto then leaves their behavior data unset.
                var contactBehavior = contact.Behavior as ContactBehavior;
                if (contactBehavior != null)
                {
                    contactBehaviors.Add(contactBehavior);
                }
            }

            // Behaviors present as user objects are included even when no contact uses them.
            contactBehaviors.UnionWith(userObjects.OfType<ContactBehavior>());

            // With no behaviors the method returns an empty dictionary.
            if (contactBehaviors.Any())
            {
                foreach (var contactBehavior in contactBehaviors)
                {
                    var contactBehaviorData = new ContactBehaviorData();
                    // Unlike contacts, which keep uint ids, behavior ids are cast to int; the
                    // container's ContactBehaviors dictionary is keyed by this value.
                    contactBehaviorData.Id = (int)contactBehavior.DatabaseId;    // Data contracts use int
                    contactBehaviorData.DisplayText = contactBehavior.DisplayText;

                    contactBehaviorData.ContactType = contactBehavior.ContactType;

                    // Add cannot throw for duplicates here, because the HashSet already holds each
                    // behavior once.
                    contactBehaviorToContactBehaviorData.Add(contactBehavior, contactBehaviorData);
                }
            }

            return contactBehaviorToContactBehaviorData;
        }

        /// <summary>
        /// Creates a collection of ContactDataContracts from the list of objects.
        /// </summary>
        /// <param name="contactBehaviorToContactBehaviorData">The cached contact behavior to data dictionary.</param>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The contacts data that needs to be written.</returns>
        public static Dictionary<uint, ContactData> CollectContactDto(
            Dictionary<ContactBehavior, ContactBehaviorData> contactBehaviorToContactBehaviorData,
            IEnumerable<UserObject> userObjects)
        {
            // One ContactData per Contact, keyed by DatabaseId; duplicate ids make Add throw.
            var contactDatas = new Dictionary<uint, ContactData>();

            foreach (var contact in userObjects.OfType<Contact>())
            {
                var contactData = new ContactData();
                // Both locations are resolved in the contact's own execution scope.
                var executionScope = contact.GetExecutionScope();

                contactData.Id = contact.DatabaseId;
                contactData.DisplayText = contact.DisplayText;

                contactData.Location1 = DTOConversionUtilities.CreateLocationData(executionScope, contact.Location1);
                contactData.Location2 = DTOConversionUtilities.CreateLocationData(executionScope, contact.Location2);

                contactData.CreationMethod = contact.CreationMode;

                // The auto-detection tolerance is exported only when the contact's parent on the
                // current path is an InterfaceGenerator; for other parents it keeps its default
                // value.
                var interfaceGenerator = contact.GetParentForCurrentPath();
                if (interfaceGenerator is InterfaceGenerator)
                {
                    contactData.AutoDetectionTolerance = DTOConversionUtilities.CreateQuantityData(((InterfaceGenerator)interfaceGenerator).UsedAutoDetectTolerance);
                }

                // Contacts that share a behavior receive the same ContactBehaviorData instance,
                // not copies of it.
                var contactBehavior = contact.Behavior as ContactBehavior;
                if (contactBehavior != null)
                {
                    // The indexer throws KeyNotFoundException if the dictionary was not built by
                    // CollectContactBehaviorDto from the same user objects.
                    contactData.ContactBehaviorData = contactBehaviorToContactBehaviorData[contactBehavior];
                }

                // Get all additional features and put them in their respective spot,
                // null checks are required
                var contactProperties = contact.GetExtensionByType<ContactProperties>();
                if (contactProperties != null)
                {
                    contactData.ApplySymmetry = contactProperties.ApplySymmetry;
                    contactData.OnShell = contactProperties.IsContactOnShell();
                    contactData.EdgeToEdge = contactProperties.IsEdgeToEdgeContact();
                    contactData.FaceToFace = contactProperties.IsFaceToFaceContact();

                    // Shell detection settings are nested one level deeper and are exported only
                    // when both extensions exist.
                    var contactDetectionDirection = contactProperties.GetExtensionByType<ContactDetectionDirection>();
                    if (contactDetectionDirection != null)
                    {
                        var contactShellDirectionData = new ContactShellDirectionData();
                        contactShellDirectionData.DetectionDirectionMethod = contactDetectionDirection.DetectionDirectionMethod;
                        contactShellDirectionData.ReverseDirectionLoaction1 = contactDetectionDirection.ReverseDirectionLoaction1;
                        contactShellDirectionData.ReverseDirectionLoaction2 = contactDetectionDirection.ReverseDirectionLoaction2;
                        contactData.ShellDetectionData = contactShellDirectionData;
                    }
                }

                // Contacts without ContactProperties are still added, just with those fields at
                // their defaults.
                contactDatas.Add(contactData.Id, contactData);
            }

            return contactDatas;
        }

        /// <summary>
        /// Creates a collection of JointBehaviorDataContracts from the list of objects.
        /// </summary>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The joint behavior data that needs to be written.</returns>
        public static Dictionary<JointBehavior, JointBehaviorData> CollectJointBehaviorDto(IEnumerable<UserObject> userObjects)
        {
            // Keyed by behavior object so CollectJointDto can attach the shared data instance to
            // each joint.
            var jointBehaviorToJointBehaviorData = new Dictionary<JointBehavior, JointBehaviorData>();

            // The joint behavior needs to exist for the solver to properly create all joints in the model. For
            // that reason it doesn't matter if the joint behavior is suppressed.
            var joints = userObjects.OfType<Joint>().ToList();
            // Duplicates are removed so each behavior is converted once, however many joints use
            // it.
            var jointBehaviors = new HashSet<JointBehavior>();
            foreach (var joint in joints)
            {
                // The direct cast requires every joint's behavior to be a JointBehavior; any other
                // type throws InvalidCastException.
                jointBehaviors.Add((JointBehavior)joint.Behavior);
            }

            // Standalone joint behaviors are included even when no joint uses them.
            jointBehaviors.UnionWith(userObjects.OfType<JointBehavior>());

            if (jointBehaviors.Any())
            {
                foreach (var jointBehavior in jointBehaviors)
                {
                    var jointBehaviorData = new JointBehaviorData
                    {
                        Id = jointBehavior.DatabaseId,
                        DisplayText = jointBehavior.DisplayText
                    };

                    var jointType = jointBehavior.JointType;

                    jointBehaviorData.JointType = jointType;
                    // The data is added to the map before its formulation is set; because it is
                    // the same instance, the formulation assigned below is still visible through
                    // the map.
                    jointBehaviorToJointBehaviorData.Add(jointBehavior, jointBehaviorData);

                    // Only General joints get a formulation; for every other type JointFormulation
                    // keeps its default value.
                    if (jointType == JointType.General)
                    {
                        var generalJoint = jointBehavior.GetExtensionByType<GeneralJoint>();
                        // Copies the three translation settings and the single rotation setting
                        // from the GeneralJoint extension.
                        var generalJointDOFs = generalJoint.JointDOFs;
                        var generalJointData = new GeneralJointData
                        {
                            TranslationX = generalJointDOFs.TranslationX,
                            TranslationY = generalJointDOFs.TranslationY,
                            TranslationZ = generalJointDOFs.TranslationZ,
                            Rotation = generalJointDOFs.Rotation
                        };

                        jointBehaviorData.JointFormulation = generalJointData;
                    }
                }
            }

            return jointBehaviorToJointBehaviorData;
        }

        /// <summary>
        /// Creates a collection of JointDataContracts from the list of objects.
        /// </summary>
        /// <param name="jointBehaviorToJointBehaviorData">The cached joint behaviors to data dictionary.</param>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The joint data that needs to be written.</returns>
        public static Dictionary<uint, JointData> CollectJointDto(
            Dictionary<JointBehavior, JointBehaviorData> jointBehaviorToJointBehaviorData,
            IEnumerable<UserObject> userObjects)
        {
            // One JointData per Joint, keyed by DatabaseId; duplicate ids make Add throw.
            var jointDatas = new Dictionary<uint, JointData>();

            foreach (var joint in userObjects.OfType<Joint>())
            {
                var jointData = new JointData();
                var executionScope = joint.GetExecutionScope();

                jointData.Id = joint.DatabaseId;
                jointData.DisplayText = joint.DisplayText;

                // The grounded flag comes from ConnectionUtilities for location index 0 of the
                // joint.
                jointData.IsGrounded = ConnectionUtilities.IsGroundedLocation(joint, 0);
                jointData.Location1 = DTOConversionUtilities.CreateLocationData(executionScope, joint.Location1);
                jointData.Location2 = DTOConversionUtilities.CreateLocationData(executionScope, joint.Location2);

                var jointBehavior = joint.Behavior as JointBehavior;
                if (jointBehavior != null)
                {
                    // The indexer throws KeyNotFoundException unless the dictionary came from
                    // CollectJointBehaviorDto on the same user objects.
                    jointData.JointBehaviorData = jointBehaviorToJointBehaviorData[jointBehavior];
                }

                // Base and mobile frames are exported only when the InitialReferenceFrames
                // extension exists.
                var referenceFrames = joint.GetExtensionByType<InitialReferenceFrames>();
                if (referenceFrames != null)
                {
                    var baseReferenceFrame = DTOConversionUtilities.CreateReferenceFrameData(referenceFrames.Base);
                    jointData.BaseReferenceFrame = baseReferenceFrame;

                    // When base and mobile are the same object, the one converted data instance is
                    // reused for both, so the consumer gets two references to a single frame and
                    // no second conversion is done.
                    if (ReferenceEquals(referenceFrames.Base, referenceFrames.Mobile))
                    {
                        jointData.MobileReferenceFrame = baseReferenceFrame;
                    }
                    else
                    {
                        jointData.MobileReferenceFrame = DTOConversionUtilities.CreateReferenceFrameData(referenceFrames.Mobile);
                    }
                }

                jointDatas.Add(jointData.Id, jointData);
            }

            return jointDatas;
        }



        /// <summary>
        /// Creates a collection of ReferenceFrameDataContracts from the list of objects.
        /// </summary>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The association between the object id and their DataContract respectively</returns>
        public static Dictionary<uint, ReferenceFrameData> CollectReferenceFrameDto(IEnumerable<UserObject> userObjects)
        {
            // Each ReferenceFrame object becomes one data entry keyed by the Id of the created
            // data.
            var refFrameObjects = userObjects.OfType<ReferenceFrame>();
            var referenceFrames = new Dictionary<uint, ReferenceFrameData>();

            foreach (var refFrameObject in refFrameObjects)
            {
                var referenceFrameData = DTOConversionUtilities.CreateReferenceFrameData(refFrameObject);
                // Add throws if two frames convert to the same Id.
                referenceFrames.Add(referenceFrameData.Id, referenceFrameData);
            }

            return referenceFrames;
        }

        /// <summary>
        /// Creates a collection of ConstraintDataContracts from the list of objects.
        /// </summary>
        /// <param name="userObjects">The user objects.</param>
        /// <returns>The constraint data that needs to be written.</returns>
        public static Dictionary<uint, ConstraintData> CollectConstraintDatas(IEnumerable<UserObject> userObjects)
        {
            // Only Support and Displacement constraints produce entries; all other constraint
            // types are dropped without output.
            var constraintObjects = userObjects.OfType<Constraint>();
            var constraintDatas = new Dictionary<uint, ConstraintData>();

            foreach (var constraintObj in constraintObjects)
            {
                // Radans doesn't support Acceleration, Angular Acceleration and angular velocity yet
                if (constraintObj is Acceleration || constraintObj is AngularAcceleration || constraintObj is AngularVelocity)
                    continue;

                if (constraintObj is Ground)
                    continue; // handled in joints

                // Support constraints carry their location, reference frame, support type,
                // per-step status and fixed degrees of freedom.
                if (constraintObj is Support)
                {
                    var support = constraintObj as Support;
                    var supportData = new SupportData();
                    supportData.Id = support.DatabaseId;
                    supportData.DisplayText = support.DisplayText;
                    supportData.Location = DTOConversionUtilities.CreateLocationData(support.GetExecutionScope(), support.Location);
                    supportData.ReferenceFrame= DTOConversionUtilities.CreateReferenceFrameData(support.RelativeTo);

                    supportData.SupportType = support.SupportType;

                    // Status is computed per solution step; see SetUpConstraintStatus.
                    SetUpConstraintStatus(support, supportData);

                    supportData.FixedDOFs = new List<DegreeOfFreedom>();
                    var fixedDOFs = support.FixedDOFs;

                    foreach (var dof in fixedDOFs)
                    {
                        // Each DOF name has its spaces removed and is then parsed as an enum name,
                        // so "Translation X" becomes "TranslationX"; a string with no matching
                        // enum member throws ArgumentException.
                        DegreeOfFreedom degreeOfFreedom = (DegreeOfFreedom)Enum.Parse(typeof(DegreeOfFreedom), dof.Replace(" ", ""));
                        supportData.FixedDOFs.Add(degreeOfFreedom);
                    }

                    constraintDatas.Add(supportData.Id, supportData);

                }

                // This is a separate if rather than an else-if, so a constraint matching both
                // types would add two entries, and the second Add would throw on the shared id.
                if(constraintObj is Displacement)
                {
                    var displacementData = new DisplacementData();
                    displacementData.Id = constraintObj.DatabaseId;
                    displacementData.DisplayText = constraintObj.DisplayText;
                    displacementData.Location = DTOConversionUtilities.CreateLocationData(constraintObj.GetExecutionScope(), constraintObj.Location);

                    var displacement = constraintObj as Displacement;
                    displacementData.Specify = displacement.Specify;
                    // The reference frame is taken from index 0 of the displacement's reference
                    // frames.
                    displacementData.ReferenceFrame = DTOConversionUtilities.CreateReferenceFrameData(displacement.GetReferenceFrame(0));


                    // In Individual mode each of the six components is exported only when it is
                    // present and not free. For example, if only "Translation X" is fixed,
                    // TranslationX is set and the other five keep their defaults.
                    if (displacementData.Specify == DisplacementType.Individual) {
                        var translationRotationExtension = displacement.GetExtensionByType<TranslationRotation>();
                        if (translationRotationExtension.Contains("Translation X") && translationRotationExtension.IsFree("Translation X") == false)
                        {
                            displacementData.TranslationX = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.TranslationX);
                        }
                        if (translationRotationExtension.Contains("Translation Y") && translationRotationExtension.IsFree("Translation Y") == false)
                        {
                            displacementData.TranslationY = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.TranslationY);
                        }
                        if (translationRotationExtension.Contains("Translation Z") && translationRotationExtension.IsFree("Translation Z") == false)
                        {
                            displacementData.TranslationZ = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.TranslationZ);
                        }
                        if (translationRotationExtension.Contains("Rotation X") && translationRotationExtension.IsFree("Rotation X") == false)
                        {
                            displacementData.RotationX = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.RotationX);
                        }
                        if (translationRotationExtension.Contains("Rotation Y") && translationRotationExtension.IsFree("Rotation Y") == false)
                        {
                            displacementData.RotationY = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.RotationY);
                        }
                        if (translationRotationExtension.Contains("Rotation Z") && translationRotationExtension.IsFree("Rotation Z") == false)
                        {
                            displacementData.RotationZ = DTOConversionUtilities.CreateExpressionData(translationRotationExtension.RotationZ);
                        }
                    }
                    else {
                        // Any Specify value other than Individual takes the vector path and reads
                        // the DisplacementByVector extension.
                        var displacementByVectorExtension = displacement.GetExtensionByType<DisplacementByVector>();
                            displacementData.Vector = DTOConversionUtilities.CreateVectorData(displacementByVectorExtension);
                    }
                    
                                        
                    displacementData.IsAngular = displacement.IsAngular();
                    // The remote flag and the originating point are set only for remotely applied
                    // displacements; otherwise both keep their defaults.
                    if (displacement.AppliedRemotely)
                    {
                        displacementData.AppliedRemotely = displacement.AppliedRemotely;
                        displacementData.OriginatingPoint = DTOConversionUtilities.CreateOriginatingPointData(displacement as ISupportRemoteApplication );
                    }

                    SetUpConstraintStatus(displacement, displacementData);
                    constraintDatas.Add(displacementData.Id, displacementData);

                }
            }

            return constraintDatas;
        }

        /// <summary>
        /// Fills constraintData.BCStatus with a map from each solution step's id to the
        /// constraint's factor in that step. A step with no groups gets 1.0, a step with no active
        /// group or where the constraint is suppressed is left out, a locked constraint gets null,
        /// and otherwise the step factor is used. Example: steps A (no groups), B (suppressed) and
        /// C (factor 0.5) give {A: 1.0, C: 0.5}.
        /// </summary>
        private static void SetUpConstraintStatus(Constraint constraint, ConstraintData constraintData)
        {
            // Steps are visited in solution order, and each step adds at most one entry.
            var solutionStepsOrder = SolutionStep.GetSolutionStepsOrdered(constraint.GetExecutionScope());
            var stepIdToFactorDictionary = new Dictionary<int, double?>();
            foreach (var solutionStep in solutionStepsOrder)
            {
                // With no groups in a step, the constraint counts as fully active at factor 1.0.
                if (!solutionStep.GetAllGroups().Any())
                {
                    stepIdToFactorDictionary.Add(
                        (int)solutionStep.DatabaseId,
                        1.0);
                    continue;
                }

                var statusGroup = solutionStep.GetActiveStatusGroup(constraint);
                // An omitted step id, rather than a zero factor, is how a suppressed or ungrouped
                // constraint is represented.
                if (statusGroup == null || statusGroup.IsUserObjectSuppressed(constraint))
                {
                    continue;
                }

                if (statusGroup.IsUserObjectLocked(constraint))
                {
                    // A null factor marks the constraint as locked in that step, which is distinct
                    // from both omission and a numeric factor.
                    stepIdToFactorDictionary.Add(
                        (int)solutionStep.DatabaseId,
                        null);
                    continue;
                }

                double factor = solutionStep.GetFactorForStep(constraint);
                stepIdToFactorDictionary.Add(
                    (int)solutionStep.DatabaseId,
                    factor);
            }
            constraintData.BCStatus = stepIdToFactorDictionary;
        }

        /// <summary>
        /// Maps each body-level geometry reference id in the model to its component's transfer
        /// GUID, formatted as a string.
        /// </summary>
        private static void BuildRefIdTransferIdMap(Model inputModel, out Dictionary<ulong, string> refIdTransferIdMap)
        {
            refIdTransferIdMap = new Dictionary<ulong, string>();
            //TransferID is added only to Component. Hence collecting and pushing only ModelComponent to DM.
            foreach (var modelComponent in inputModel.GetChildObjects<ModelComponent>(GetObjectsFlags.UnlimitedSameTypeRef))
            {
                // Components whose reference is not a geometry reference are skipped.
                var wrapRef = modelComponent.Reference as IWrapGeometryReference;
                if (wrapRef == null)
                    continue;

                // Only body references are mapped; faces, edges and other topology types never get
                // a transfer id.
                if (wrapRef.TopologyType == WrappedTopologyType.Body)
                {
                    Guid transferId = modelComponent.TransferId;
                    // Add throws if two components share one reference id.
                    refIdTransferIdMap.Add(wrapRef.Id, transferId.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the project's persistent id for the assigned material, or an empty string when
        /// no material is assigned.
        /// </summary>
        private static string GetMaterialId(MaterialAssignment materialAssignment)
        {
            if (materialAssignment.Material == null)
                return string.Empty;

            DataReference dataRef = materialAssignment.Material.GetDataReference();
            // The id is resolved through the current query context's project, so this depends on a
            // context being active.
            return CurrentContext.AsQueryContext.Project.GetPersistentId(dataRef).Id;
        }

        /// <summary>
        /// Exports material assignments that have at least one physics region in their scope and
        /// location, keyed by DatabaseId cast to int. Each entry carries the material id, the
        /// location, the transfer ids of the bodies in it and any density property.
        /// </summary>
        public static Dictionary<int,MaterialAssignmentData> CollectMaterialAssignmentDatas(IEnumerable<UserObject> userObjects)
        {
            var materialAssignmentDatas = new Dictionary<int,MaterialAssignmentData>();

            var materialAssignments = userObjects.OfType<MaterialAssignment>().Where(
                ma => ma.GetPhysicsRegionsInSameScopeAndAnywhereInLocation().Any()).ToList();
            // With no qualifying assignments the method returns before building the transfer-id
            // map, so no input model is needed.
            if (!materialAssignments.Any())
            {
                return materialAssignmentDatas;
            }

            Dictionary<ulong, string> refId2Transfer;
            // The map is built once from the input model of the first assignment's scope and then
            // used for every assignment.
            BuildRefIdTransferIdMap(materialAssignments.First().GetExecutionScope().GetInputModel(), out refId2Transfer);

            foreach (var materialAssignment in materialAssignments)
            {
                var materialAssignmentData = new MaterialAssignmentData();
                materialAssignmentData.Id =(int) materialAssignment.DatabaseId;
                materialAssignmentData.MaterialId = GetMaterialId(materialAssignment);
                materialAssignmentData.Location =DTOConversionUtilities.CreateLocationData(materialAssignment.GetExecutionScope(), materialAssignment.Location);
                // Get transfer id for the bodies in the material assignments
                List<string> transferIds = new List<string>();
                // Only references that are mapped bodies contribute a transfer id; any other
                // reference is left out of BodyTransferIds without an error.
                foreach (ReferenceData refData in materialAssignmentData.Location.References)
                {
                    if (refId2Transfer.ContainsKey(refData.ReferenceId))
                    {
                        transferIds.Add(refId2Transfer[refData.ReferenceId]);
                    }
                }
                materialAssignmentData.BodyTransferIds = transferIds;

                // Properties stays null when the material provides no exported property.
                SetUpMaterialProperties(materialAssignment, materialAssignmentData);

                // Add throws if two assignments share the same int id.
                materialAssignmentDatas.Add(materialAssignmentData.Id,materialAssignmentData);

            }

            return materialAssignmentDatas;
        }

        /// <summary>
        /// Scans the unsuppressed material model extensions of the assignment's material state;
        /// only a Density model, which is also a MaterialModelWithDependents, is exported, as a
        /// property named "Density".
        /// </summary>
        private static void SetUpMaterialProperties(MaterialAssignment materialAssignment, MaterialAssignmentData materialAssignmentData)
        {
            var subMaterialModels = materialAssignment.MaterialAtState.
                    GetAllExtensionsUnsuppressed().
                    Where(extensionObject => extensionObject.Value is MaterialModel).
                    Select(extensionObject => extensionObject.Value as MaterialModel);

            foreach (var subMaterialModel in subMaterialModels)
            {
                if (subMaterialModel is MaterialModelWithDependents)
                {
                    if (subMaterialModel is Density)
                    {
                        var density = subMaterialModel as Density;
                        // GetFieldName leaves "Density" unchanged, since it contains no spaces or
                        // apostrophes.
                        CreateAndAddMaterialPropertyData(materialAssignmentData, GetFieldName("Density"), density.Magnitude);
                    }
                }
            }

        }

        /// <summary>
        /// Converts the value expression and appends it under the given name, creating the
        /// Properties list on first use.
        /// </summary>
        private static void CreateAndAddMaterialPropertyData(MaterialAssignmentData materialAssignmentData, string propertyName, Expression<Quantity> propertyValue)
        {
            var propertyValueData = DTOConversionUtilities.CreateExpressionData(propertyValue);
            var materialPropertyData = new MaterialPropertyData();
            materialPropertyData.PropertyName = propertyName;
            materialPropertyData.PropertyValue = propertyValueData;
            // The list is created lazily, so assignments without exported properties keep a null
            // list rather than an empty one.
            if (materialAssignmentData.Properties == null)
            {
                materialAssignmentData.Properties = new List<MaterialPropertyData>();
            }
            materialAssignmentData.Properties.Add(materialPropertyData);
        }

        /// <summary>
        /// Removes every apostrophe and space from the name, so "Young's Modulus" becomes
        /// "YoungsModulus".
        /// </summary>
        private static string GetFieldName(string variableType)
        {
            // A new Regex is built on every call; the character class matches a single apostrophe
            // or a single space.
            var rx = new System.Text.RegularExpressions.Regex(@"[' ]");
            return rx.Replace(variableType, "");
        }

    }
}
