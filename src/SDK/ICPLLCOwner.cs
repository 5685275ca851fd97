/*
 * Declares what helpers reach back through: properties report changes via Base's change tracker,
 * events fire on Entity, and actions add themselves to Actions and as commands on Entity. Callers
 * run beginActions before establishActions and beginEvents before establishEvents.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// What a device, helper or type definition needs from the driver entity that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        bool isTesting { get; }
        bool isLicensed { get; }
        bool isEnabled { get; }
        bool isInitialized { get; set; }
        bool initializing { get; }
        /// <summary>
        /// The configuration of this owner.
        /// </summary>
        CPLLCIO Configuration { get; }
        CPLLCSDKDevice Base { get; }
        ReflectedAttributeDriverEntity Entity { get; }
        SOLNOTEC.SDK.Device.CPLLCSDKDeviceSettings Settings { get; }
        IDictionary<string, ICPLLCTypeDefinition> TypeDefinitions { get; }
        IDictionary<string, ICPLLCProperty> Properties { get; }
        IDictionary<string, SOLNOTECEvent> Events { get; }
        IDictionary<string, SOLNOTECAction> Actions { get; }

        void beginExtension(bool developedBy, bool licence = false);
        /// <summary>
        /// endPlatform passes the platform's apply handler here once its configuration items are
        /// built.
        /// </summary>
        void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void beginActions();
        void beginEvents();
        void updateState();
        void startPolling();
        void stopPolling();
    }
}
