using Melmedex.Study.Asm.KinematicServices.Rules;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Asm.KinematicServices
{
    /// <summary>
    /// Entry class of the module; the host calls it when it loads the module.
    /// </summary>
    public static class KinematicServicesModule
    {
        /// <summary>
        /// Registers the module's rules on the host's state provider and subscribes to project reset.
        /// </summary>
        public static void Initialize(StateProvider stateProvider)
        {
            KinematicServicesPropertyRules.RegisterRules(stateProvider);
            KinematicServicesValidityRules.RegisterRules(stateProvider);
            KinematicServicesUserObjectChangedBehaviors.RegisterBehaviors(stateProvider);
            new EventObserver();
        }
    }
}
