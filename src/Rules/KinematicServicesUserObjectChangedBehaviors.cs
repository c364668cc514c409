/*
 * Wires kinematic reactions into a StateProvider. Edits to a joint's interactive translation or
 * rotation properties go to the KinematicSolverControl singleton, which applies the value, moves
 * the bodies in the joint's execution scope and writes the results back into the joint's
 * extension. Other joint property changes, and the association or removal of joints, supports and
 * displacements, clear EnableJointConfiguration on the scope's solution. Removing a physics
 * definition that has that flag set calls ConfigurationComplete. The static flag
 * _interactiveJointControlExtensionUpdateInProgress is shared by every axis handler and is raised
 * only while extension values are being written back.
 */
using System;
using System.Diagnostics;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Units;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices.Utilities;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Asm.KinematicServices.Rules
{
  /// <summary>
  /// Static helper class used to register all "Kinematic Services" related to UserObject Change Behaviors
  /// when the state provider properties are modified.
  /// </summary>
  public static class KinematicServicesUserObjectChangedBehaviors
  {
    #region Predicate rules

    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointTranslationChangeX = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_translationX);

    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointTranslationChangeY = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_translationY);

    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointTranslationChangeZ = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_translationZ);
    
    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointRotationChangeX = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_rotationX);
    
    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointRotationChangeY = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_rotationY);
    
    /// <summary>
    /// Predicate for properties changed for interactive joint
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsInteractiveJointRotationChangeZ = p
      => p.Item is Joint && ((PropertyObject)p.Item).HasProperty(p.PropertyName) &&
          p.PropertyName.Equals(_rotationZ);

    /// <summary>
    /// Predicate for all properties of UserObject NOT associated with interactive joint (displacement type)
    /// </summary>
    public static Predicate<PropertyModifiedPredicateArgs> IsNonInteractiveJointPropertyChange = p =>
      p.Item is Joint && !p.PropertyName.Equals(_translationX) && !p.PropertyName.Equals(_translationY) &&
      !p.PropertyName.Equals(_translationZ) && !p.PropertyName.Equals(_rotationX) &&
      !p.PropertyName.Equals(_rotationY) && !p.PropertyName.Equals(_rotationZ);

    /// <summary>
    /// Predicate rule for Joint items.
    /// </summary>
    public static Predicate<UserObject> IsJoint = (item) =>
    {
      // True for a Joint or any subclass of it; a null item gives false.
      return item is Joint;
    };

    /// <summary>
    /// Predicate rule for Physics Definition items.
    /// </summary>
    public static Predicate<UserObject> IsPhysicsDefinition = (item) =>
    {
      return item is PhysicsDefinition;
    };

    /// <summary>
    /// Whenever rotation of a joint is changed, it also affects other joints translation
    /// By comparing a flag set during refresh (in solver), we can determine this kind of changes
    /// such as joint values changes after a refresh (to update currently changed values
    /// simultaneously) and to check if a joint is changed externally (then reset initial positions of
    /// dependent bodies).
    /// </summary>
    private static bool _interactiveJointControlExtensionUpdateInProgress;

    /// <summary>
    /// Each name is the extension type name, a dot and the property name, for example
    /// InteractiveJointControlExtension.TranslationX, and the predicates above compare it with the
    /// reported PropertyName. Those lambdas read these static fields only when they are invoked, so
    /// declaring the fields after them is harmless.
    /// </summary>
    private static string _translationX = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.TranslationX)}";
    private static string _translationY = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.TranslationY)}";
    private static string _translationZ = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.TranslationZ)}";
    private static string _rotationX = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.RotationX)}";
    private static string _rotationY = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.RotationY)}";
    private static string _rotationZ = $"{nameof(InteractiveJointControlExtension)}.{nameof(InteractiveJointControlExtension.RotationZ)}";
    #endregion

    /// <summary>
    /// Registers state.
    /// </summary>
    public static void RegisterBehaviors(StateProvider stateProvider)
    {
      // Each of the six axis predicates needs the joint's HasProperty to accept the name and that
      // name to equal one exact axis string, so a single axis edit triggers only its own handler.
      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointTranslationChangeX,
        ApplyInteractiveJointTranslationX);

      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointTranslationChangeY,
        ApplyInteractiveJointTranslationY);

      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointTranslationChangeZ,
        ApplyInteractiveJointTranslationZ);

      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointRotationChangeX,
        ApplyInteractiveJointRotationX);

      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointRotationChangeY,
        ApplyInteractiveJointRotationY);

      stateProvider.PropertyModifiedRules.Add(IsInteractiveJointRotationChangeZ,
        ApplyInteractiveJointRotationZ);

      // This predicate has no HasProperty check and matches any joint property whose name differs
      // from all six axis strings, so every such edit clears the joint configuration flag.
      stateProvider.PropertyModifiedRules.Add(IsNonInteractiveJointPropertyChange,
        OnNonInteractiveJointPropertyChange);

      #region Physics Definition
      stateProvider.AboutToBeRemovedFromDatabaseRules.Add(IsPhysicsDefinition, PhysicsDefinitionAboutToBeRemoved);
      #endregion Physics Definition

      // Registration starts with the flag lowered, so the axis handlers accept edits.
      _interactiveJointControlExtensionUpdateInProgress = false;

      // The same handler serves both association and pending removal, because both only clear
      // EnableJointConfiguration on the joint's solution.
      stateProvider.ObjectAssociatedWithRules.Add(x => x is Joint,
        JointAssociatedOrUnnassociated);
      stateProvider.AboutToBeRemovedFromDatabaseRules.Add(x => x is Joint,
        JointAssociatedOrUnnassociated);

      // Supports and displacements follow the joint pattern, each with one handler for association
      // and for removal.
      stateProvider.ObjectAssociatedWithRules.Add(x => x is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Support,
        SupportAssociatedOrUnnassociated);
      stateProvider.AboutToBeRemovedFromDatabaseRules.Add(x => x is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Support,
        SupportAssociatedOrUnnassociated);

      stateProvider.ObjectAssociatedWithRules.Add(x => x is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Displacement,
        DisplacementAssociatedOrUnnassociated);
      stateProvider.AboutToBeRemovedFromDatabaseRules.Add(x => x is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Displacement,
        DisplacementAssociatedOrUnnassociated);
    }

    #region Rule behaviors

    private static void ApplyInteractiveJointTranslationX(UserObjectRuleArgs ruleArgs)
    {
      // The flag is raised only around UpdateInteractiveJointControlExtensions in the apply
      // methods. Any property change raised during that write-back therefore returns here and is
      // not sent to the solver again as a user edit.
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      // The value sent to the solver is read from the extension, not from the rule args, so the
      // solver gets the current TranslationX.
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      ApplyInteractiveJointTranslation(joint, extension.TranslationX, "Translation X");
    }

    private static void ApplyInteractiveJointTranslationY(UserObjectRuleArgs ruleArgs)
    {
      // Same guards as the X handler, forwarding TranslationY.
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      ApplyInteractiveJointTranslation(joint, extension.TranslationY, "Translation Y");
    }

    private static void ApplyInteractiveJointTranslationZ(UserObjectRuleArgs ruleArgs)
    {
      // Same guards as the X handler, forwarding TranslationZ.
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      ApplyInteractiveJointTranslation(joint, extension.TranslationZ, "Translation Z");
    }

    /// <summary>
    /// Runs one solver step for a translation in this order: apply the value, move bodies only if
    /// the solver accepted it, then write back to the extension with the ok result in every case.
    /// Timings for the whole step and for both update phases go to the debug log.
    /// </summary>
    private static void ApplyInteractiveJointTranslation(Joint joint, Quantity translation, string dofName)
    {
      var solverControl = KinematicSolverControl.Instance();
      if (solverControl.IsJointResetInProgress)
      {
        // Let reset update happen with no interference.
        return;
      }

      var mainTimer = new Stopwatch();
      mainTimer.Start();

      // Translation identifies the joint by its data reference, whereas both rotation paths pass
      // DatabaseId as a string.
      var ok = solverControl.ApplyJointTranslation(
        joint.GetDataReference(),
        translation,
        dofName);

      var updateBodyTimer = new Stopwatch();
      updateBodyTimer.Start();
      // When the solver rejects the value, this call leaves body positions untouched but still
      // reports the failure in the write-back below.
      if (ok)
      {
        solverControl.UpdateBodyPositionAndOrientation(joint.GetExecutionScope());
      }
      updateBodyTimer.Stop();

      // Raised just for the write-back so the axis handlers ignore changes it causes, and lowered
      // right after it.
      _interactiveJointControlExtensionUpdateInProgress = true;
      var updateExtensionsTimer = new Stopwatch();
      updateExtensionsTimer.Start();
      solverControl.UpdateInteractiveJointControlExtensions(joint, ok, dofName);
      updateExtensionsTimer.Stop();
      _interactiveJointControlExtensionUpdateInProgress = false;

      mainTimer.Stop();
      // The doubled braces in the interpolated strings produce literal {0}, {1} and {2}, so
      // DebugLogWriter receives a composite format string followed by the three elapsed times in
      // milliseconds.
      solverControl.DebugLogWriter($"ApplyInteractiveJointTranslation complete after {{0}}ms. " +
        $"UpdateBodyPositionAndOrientation duration {{1}}ms. " +
        $"UpdateInteractiveJointControlExtensions duration {{2}}ms",
        mainTimer.Elapsed.TotalMilliseconds,
        updateBodyTimer.Elapsed.TotalMilliseconds,
        updateExtensionsTimer.Elapsed.TotalMilliseconds);
    }

    private static void ApplyInteractiveJointRotationX(UserObjectRuleArgs ruleArgs)
    {
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      // Rotation needs the joint's JointBehavior to tell whether all rotations are free; without
      // one, the edit is dropped.
      if (!(joint.Behavior is JointBehavior jointBehavior))
      {
        return;
      }

      // When every rotational DOF is free, X, Y and Z are sent together in one call rather than X
      // alone, and the DOF name still names the edited axis.
      if (jointBehavior.HasAllRotationalDOFs())
      {
        ApplyInteractiveJointRotation(joint, 
          extension.RotationX,
          extension.RotationY,
          extension.RotationZ, "Rotation X");
        return;
      }

      ApplyInteractiveJointRotation(joint, extension.RotationX, "Rotation X");
    }

    private static void ApplyInteractiveJointRotationY(UserObjectRuleArgs ruleArgs)
    {
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      // Same behavior check as the X handler; a fully rotational joint sends all three angles.
      if (!(joint.Behavior is JointBehavior jointBehavior))
      {
        return;
      }
      if (jointBehavior.HasAllRotationalDOFs())
      {
        ApplyInteractiveJointRotation(joint, 
          extension.RotationX,
          extension.RotationY,
          extension.RotationZ, "Rotation Y");
        return;
      }

      ApplyInteractiveJointRotation(joint, extension.RotationY, "Rotation Y");
    }

    private static void ApplyInteractiveJointRotationZ(UserObjectRuleArgs ruleArgs)
    {
      if (_interactiveJointControlExtensionUpdateInProgress)
      {
        return;
      }
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        return;
      }

      if (!(joint.Behavior is JointBehavior jointBehavior))
      {
        return;
      }
      // Same behavior check as the X handler; otherwise only RotationZ is sent.
      if (jointBehavior.HasAllRotationalDOFs())
      {
        ApplyInteractiveJointRotation(joint, 
          extension.RotationX,
          extension.RotationY,
          extension.RotationZ, "Rotation Z");
        return;
      }

      ApplyInteractiveJointRotation(joint, extension.RotationZ, "Rotation Z");
    }

    /// <summary>
    /// Apply a single changed joint rotation
    /// </summary>
    private static void ApplyInteractiveJointRotation(Joint joint, Quantity angle, string dofName)
    {
      var solverControl = KinematicSolverControl.Instance();
      if (solverControl.IsJointResetInProgress)
      {
        // Let reset update happen with no interference.
        return;
      }

      // The caller has already checked the extension, but this method checks it again itself
      // before touching the solver.
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        // Avoid locking the solver.
        return;
      }

      var ok = solverControl.ApplyJointRotation(
        joint.DatabaseId.ToString(),
        angle,
        dofName);

      // Same apply, move and write-back order as translation, without the timing.
      if (ok)
      {
        solverControl.UpdateBodyPositionAndOrientation(joint.GetExecutionScope());
      }
      _interactiveJointControlExtensionUpdateInProgress = true;
      solverControl.UpdateInteractiveJointControlExtensions(joint, ok, dofName);
      _interactiveJointControlExtensionUpdateInProgress = false;
    }

    /// <summary>
    /// Apply the changed joint rotations
    /// </summary>
    private static void ApplyInteractiveJointRotation(Joint joint, Quantity angleX,
      Quantity angleY, Quantity angleZ, string dofName)
    {
      var solverControl = KinematicSolverControl.Instance();
      if (solverControl.IsJointResetInProgress)
      {
        // Let reset update happen with no interference.
        return;
      }

      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      if (extension == null)
      {
        // Avoid locking the solver.
        return;
      }

      // The three-angle overload takes no DOF name; the solver gets the joint id and all three
      // angles at once.
      var ok = solverControl.ApplyJointRotation(
        joint.DatabaseId.ToString(),
        angleX,
        angleY,
        angleZ
      );

      if (ok)
      {
        solverControl.UpdateBodyPositionAndOrientation(joint.GetExecutionScope());
      }

      _interactiveJointControlExtensionUpdateInProgress = true;
      // On success the write-back gets the string Uninitialized instead of an axis name. For
      // example, a failed Y edit passes Rotation Y, while a successful one passes Uninitialized.
      solverControl.UpdateInteractiveJointControlExtensions(joint, ok, ok ? "Uninitialized" : dofName);
      _interactiveJointControlExtensionUpdateInProgress = false;
    }
    
    /// <summary>
    /// The behavior when physics definition will be removed
    /// </summary>
    /// <param name="ruleArgs">Args.</param>
    private static void PhysicsDefinitionAboutToBeRemoved(UserObjectRuleArgs ruleArgs)
    {
      // The item is cast to the fully qualified PhysicsDefinition type before its manager
      // extension is read.
      if (!(ruleArgs.Item is Melmedex.Study.Core.Common.PhysicsDefinition physics))
      {
        return;
      }

      // If the physics definition whose interactive joint configuration is enabled is removed,
      // all data has to be cleared from solver control.
      if (!(physics.GetExtensionByType<InteractiveJointManagerExtension>() is { EnableJointConfiguration: true }))
      {
        return;
      }
      // Reached only when EnableJointConfiguration is true; a missing extension fails the property
      // pattern and returns above.
      KinematicSolverControl.Instance().ConfigurationComplete();
    }
    /// <summary>
    /// Joint object associated or unassociated with other object.
    /// </summary>
    /// <param name="uoRuleArgs"></param>
    public static void JointAssociatedOrUnnassociated(UserObjectWithTagsRuleArgs uoRuleArgs)
    {
      // Registered as both an association rule and a removal rule, so either event disables joint
      // configuration on the joint's solution.
      if (!(uoRuleArgs.Item is Joint joint))
      {
        return;
      }

      ResetEnableJointConfigurationFlag(joint.GetExecutionScope());
    }

    /// <summary>
    /// Support object associated or unassociated with other object.
    /// </summary>
    /// <param name="uoRuleArgs"></param>
    public static void SupportAssociatedOrUnnassociated(UserObjectWithTagsRuleArgs uoRuleArgs)
    {
      if (!(uoRuleArgs.Item is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Support support))
      {
        return;
      }

      // Uses the support's own execution scope to find the solution whose flag is cleared.
      ResetEnableJointConfigurationFlag(support.GetExecutionScope());
    }

    /// <summary>
    /// Displacement object associated or unassociated with other object.
    /// </summary>
    /// <param name="uoRuleArgs"></param>
    public static void DisplacementAssociatedOrUnnassociated(UserObjectWithTagsRuleArgs uoRuleArgs)
    {
      if (!(uoRuleArgs.Item is Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints.Displacement displacement))
      {
        return;
      }

      // Uses the displacement's own execution scope to find the solution whose flag is cleared.
      ResetEnableJointConfigurationFlag(displacement.GetExecutionScope());
    }

    private static void ResetEnableJointConfigurationFlag(IExecutionScope iExecutionScope)
    {
      // A null scope or a scope with no solution ends the method with no change.
      var physics = iExecutionScope?.GetSolution();

      if (physics == null)
      {
        return;
      }

      var extension = physics.GetExtensionByType<InteractiveJointManagerExtension>();
      if (extension == null)
      {
        return;
      }

      // The flag is written only when it is true, so a call on a solution that is already disabled
      // makes no assignment.
      if (!extension.EnableJointConfiguration)
      {
        return;
      }

      extension.EnableJointConfiguration = false;
    }

    /// <summary>
    /// Handles joint edits outside the six axis properties, so changing any other joint property
    /// disables joint configuration for the joint's solution.
    /// </summary>
    private static void OnNonInteractiveJointPropertyChange(UserObjectRuleArgs ruleArgs)
    {
      if (!(ruleArgs.Item is Joint joint))
      {
        return;
      }

      ResetEnableJointConfigurationFlag(joint.GetExecutionScope());
    }
    #endregion Rule behaviors

  }
}
