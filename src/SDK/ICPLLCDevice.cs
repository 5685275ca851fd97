using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A device bridge at run time: linking, licence changes and pushing the model's state to the
    /// host's UI.
    /// </summary>
    public interface ICPLLCDevice
    {
        void Link();
        void licenseStateChanged(bool state);
        void handleInitialization();
        void enableDisableUI(bool state);
        void update();
        void updateUI();
        void updateUIInitialize();
    }

    /// <summary>
    /// A device bridge while its owner is set up: configuration items, properties, commands and
    /// events.
    /// </summary>
    public interface ICPLLCDeviceExtension
    {
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void RetrieveAttributes();
        void establishProperties();
        void establishActions();
        void establishEvents();
    }

    /// <summary>
    /// An entity type built for the owner; the owner keeps them by id.
    /// </summary>
    public interface ICPLLCTypeDefinition
    {
        string Name { get; }
        void Create();
        void Remove();
    }
}
