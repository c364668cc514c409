/*
 * Keeps one extension object per part id on a settings container, holding that part's interactive
 * pose. GeneratePartTransformExtension looks up the extension for a part id, or creates one under
 * a new unique name and attaches it. It then splits the current transform into a translation
 * origin and quaternion components. Both transforms are stored as given. Names come from a
 * per-instance counter joined to the extension type name.
 */
using System.Linq;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.DataSpecs.DataRelations;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.Modeler;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Specs;

namespace Melmedex.Study.Asm.KinematicServices.DataModel
{
    [ExtensibleSpec(Exposure = ExposureLevel.Public, IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
    [ExtensionForBehaviors(new[] { typeof(InteractivePartTransform) })]
    [DoNotDuplicate]
    public class InteractivePartTransformExtension : ExtensionObject
    {
        #region Fields

        private ulong _partId;
        private double[] _quaternion;
        private Point3DUnited _origin;

        #endregion

        #region Input properties

        [Spec(Exposure = ExposureLevel.Public, Label = "Part id", Feature = "AIM.InteractiveKinematics")]
        public ulong PartId
        {
            get => _partId;
            set => SetPropertyAndFireEvent(ref _partId, value, () => PartId);
        }

        [Spec(Exposure = ExposureLevel.Public, Label = "Origin", Feature = "AIM.InteractiveKinematics")]
        public Point3DUnited Origin
        {
            get => _origin;
            set => SetPropertyAndFireEvent(ref _origin, value, () => Origin);
        }

        [Spec(Exposure = ExposureLevel.Public, Label = "Quaternion", Feature = "AIM.InteractiveKinematics")]
        public double[] Quaternion
        {
            get => _quaternion;
            set => SetPropertyAndFireEvent(ref _quaternion, value, () => Quaternion);
        }

        // These two transforms are plain auto-properties, so unlike the three properties above,
        // setting them does not go through SetPropertyAndFireEvent.
        public Transform4x4 InitialTransform { get; set; }
        public Transform4x4 CurrentTransform { get; set; }

        #endregion
    }

    /// <summary>
    /// A container object to hold part transformation results
    /// </summary>
    [ExtensibleSpec(TypeCategory = "Solver Options", Kind = "SimulationSetting", Exposure = ExposureLevel.Public, Feature = "AIM.InteractiveKinematics", Label = "Interactive Part Transform Control")]
    public class InteractivePartTransform : UserObject
    {
        #region Fields and Constructor

        /// <summary>
        /// Only ever incremented, so each call to CreateInteractivePartTransformExtensionName tries
        /// a new suffix.
        /// </summary>
        private ulong _interactivePartTransformUniqueNameCount;

        public InteractivePartTransform()
            : base()
        {
            _interactivePartTransformUniqueNameCount = 0;
        }

        #endregion

        protected override void AfterObjectCreatedOrDuplicatedAndAddedToDatabase()
        {
            base.AfterObjectCreatedOrDuplicatedAndAddedToDatabase();

            // Runs after the object is in the database, so the simulation's navigation manager can
            // look it up and mark it as not navigable.
            this.GetSimulation().NavigationManager.RegisterObjectNotNavigable(this);
        }

        public InteractivePartTransformExtension GeneratePartTransformExtension(ulong partid, Transform4x4 currentTransform, Transform4x4 initialTransform)
        {
            // Reusing an existing extension means repeated calls for the same part update one
            // object rather than adding another.
            InteractivePartTransformExtension transformExtension = FindPartTransformExtensions(partid);
            if (transformExtension == null)
            {
                transformExtension = new InteractivePartTransformExtension()
                {
                    PartId = partid
                };
                string extensionName = CreateInteractivePartTransformExtensionName();
                AddExtensionObject(extensionName, transformExtension);
            }

            Vector3D origin = new Vector3D();
            Quaternion quaternion = new Quaternion();
            // Fills both ref values from the transform: translation into origin and rotation into
            // quaternion.
            currentTransform.RetrieveQuaternionAndTranslation(ref origin, ref quaternion);

            // The origin is tagged with the unit "m".
            transformExtension.Origin = new Point3DUnited("m", origin);
            transformExtension.Quaternion = quaternion.GetComponents();
            // Both transforms are overwritten on every call, including when an existing extension
            // is reused.
            transformExtension.InitialTransform = initialTransform;
            transformExtension.CurrentTransform = currentTransform;
            return transformExtension;
        }

        private string CreateInteractivePartTransformExtensionName()
        {
            // With the counter at 0, this gives "InteractivePartTransformExtension0" and the
            // counter moves to 1.
            string name = typeof(InteractivePartTransformExtension).Name + _interactivePartTransformUniqueNameCount;
            _interactivePartTransformUniqueNameCount++;

            // If the name is taken, the method recurses with the already-advanced counter, so it
            // ends at the first free suffix.
            if (FindPartTransformExtensions(name) != null)
                name = CreateInteractivePartTransformExtensionName();

            return name;
        }

        public InteractivePartTransformExtension FindPartTransformExtensions(ulong partId)
        {
            // Scans all extensions and returns the first one with this part id, or null if none
            // matches.
            return GetAllExtensions().Values.FirstOrDefault(extension => extension is InteractivePartTransformExtension && ((InteractivePartTransformExtension)extension).PartId == partId) as InteractivePartTransformExtension;
        }

        public InteractivePartTransformExtension FindPartTransformExtensions(string name)
        {
            // Matches on ExtensionName, which is how name collisions are detected during name
            // creation.
            return GetAllExtensions().Values.FirstOrDefault(extension => extension is InteractivePartTransformExtension && ((InteractivePartTransformExtension)extension).ExtensionName == name) as InteractivePartTransformExtension;
        }
    }
}
