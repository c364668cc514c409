using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices.DataModel;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Utilities;
using System.Linq;
using IExecutionScope = Melmedex.Study.Core.Common.Interfaces.IExecutionScope;
using IExecutionScopeExtensions = Melmedex.Study.Core.Common.Interfaces.IExecutionScopeExtensions;

namespace Melmedex.Study.Asm.KinematicServices.Utilities
{
    /// <summary>
    /// Utilities for Interactive joint manipulation control.
    /// </summary>
    public static class InteractiveJointUtilities
    {
        /// <summary>
        /// Determines if this joint can be manipulated using interactive joint API.
        /// </summary>
        /// <param name="joint">The joint to check for compatibility with interactive joint motion.</param>
        /// <returns>True when joint can be interactively manipulated.</returns>
        public static bool IsInteractive(this Joint joint)
        {
            // Returns false when the feature is off or the joint has no
            // InteractiveJointControlExtension. Otherwise it follows that extension's
            // EnableJointConfiguration.
            if (!Features.Current.GetFeatureState("AIM.InteractiveKinematics").IsEnabled)
            {
                return false;
            }

            var interactiveJointControlExtension = joint.GetExtensionByType<InteractiveJointControlExtension>();

            return (interactiveJointControlExtension is { EnableJointConfiguration: true });
        }

        /// <summary>
        /// Determines if the joint will be eligible for enabling interactive joint manipulation in the current physics definition.
        /// </summary>
        /// <param name="joint">The joint to check for eligibility for interactive joint motion.</param>
        /// <returns>True when joint can be interactively manipulated.</returns>
        public static bool IsInteractiveKinematicsAvailable(Joint joint)
        {
            if (!Features.Current.GetFeatureState("AIM.InteractiveKinematics").IsEnabled)
            {
                return false;
            }

            // The checks run in order: the feature, the validity of every joint behavior in the
            // solution, the joint's extension, then the calculation type.
            IExecutionScope executionScope = joint.GetExecutionScope();
            CalculationType calcType = executionScope.GetCalculationType();
            if (!AreAllJointsValid(executionScope))
            {
                // If there are any joint behaviours that are not valid, then interactive kinematics cannot be enabled.
                return false;
            }
            var interactiveJointControlExtension = joint.GetExtensionByType<InteractiveJointControlExtension>();
            if (interactiveJointControlExtension is null) return false;

            // Only these four calculation types allow it; any other value gives false.
            switch (calcType)
            {
                case CalculationType.Transient:
                case CalculationType.StaticGeneral:
                case CalculationType.DropTest:
                case CalculationType.Harmonic:
                    return true;
            }

            return false;
        }

        //Validity method that checks whether there is anything we don't like about the joint setup.
        //Interactive joints functionality is disabled if AreAllJointsValid is false. Only the validity of the
        //joint Behaviors is checked.
        private static bool AreAllJointsValid(IExecutionScope executionScope)
        {
            // Searches the whole solution recursively. A joint whose Behavior is not a
            // JointBehavior makes the check fail, and a solution with no joints counts as valid.
            return (executionScope.GetSolution().GetChildObjects<Joint>(GetObjectsFlags.Recursive)
                     .Select(joint => joint.Behavior as JointBehavior))
                     .All(jointBehavior => jointBehavior != null);
        }
    }
}
