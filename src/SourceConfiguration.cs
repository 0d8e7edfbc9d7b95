using System;

namespace jalnetor
{
    /// <summary>
    /// Exception thrown by the SourceConfiguration object. Not all SourceConfiguration operations are currently supported.
    /// </summary>
    public class SourceConfigurationException : System.Exception
    {
        /// <summary>
        /// The error code returned by the LYNX SDK.
        /// </summary>
        public int ErrorCode;

        /// <summary>
        /// Create a new exception.
        /// </summary>
        public SourceConfigurationException()
        {
            // -1 marks that no SDK error code was recorded.
            ErrorCode = -1;
        }
    }

    /// <summary>
    /// Describes the operation of a LYNX SDK input or output channel
    /// </summary>
    public class SourceConfiguration
    {
        /// <summary>
        /// Currently the only supported flag for SourceConfiguration.ConfigurationProperties.Flags.
        /// Automatically allocates memory for the input proc amp in YVU12 color space.
        /// </summary>
        public static readonly int Flag_SetYUVInput = 0x08;

        /// <summary>
        /// Local copy of the settings; changes go to the SDK only when CreateConfigurationGuid is
        /// called.
        /// </summary>
        private jalneTorDLL.DPVIDEOCONFIG m_InternalConfig;
        /// <summary>
        /// Guid.Empty means no configuration is registered with the SDK, so there is nothing to
        /// delete.
        /// </summary>
        private Guid m_ConfigGuid;

        /// <summary>
        /// Describes a property of a SourceConfiguration. A given SourceConfiguration may or may not support
        /// a particular property, and the callback functions will throw a SourceConfigurationException if a property
        /// is unsupported.
        /// </summary>
        public enum ConfigurationProperties
        {
            /// <summary>
            /// A 4 byte integer which describes the properties of the channel, such as potential on-board hardware support
            /// or whether or not to save a copy of the settings in the device object when the configuration object is deleted
            /// </summary>
            Flags = 0, //4 byte int, the input and output flags structure, described elsewhere
        }

        /// <summary>
        /// Create a SourceConfiguration object from a GUID describing a configuration provided in the base class.
        /// </summary>
        /// <param name="BaseConfiguration">The base configuration from which this one is to be customized</param>
        public SourceConfiguration(Guid BaseConfiguration)
        {
            // The object starts out owning no registered configuration; only
            // CreateConfigurationGuid sets this.
            m_ConfigGuid = Guid.Empty;
            jalneTorDLL.dpGetSourceConfiguration(ref BaseConfiguration, ref m_InternalConfig);
        }
        

        /// <summary>
        /// Destroy the configuration object, ensuring that if flags were set, they would not linger into future object creations.
        /// </summary>
        ~SourceConfiguration()
        {
            // Only a configuration that was actually registered is deleted, so flags set here do
            // not carry into later channels.
            if (m_ConfigGuid != Guid.Empty)
                jalneTorDLL.dpDeleteSourceConfiguration(ref m_ConfigGuid);
        }

        /// <summary>
        /// Alter the configuration of the channel that will be created from this object
        /// </summary>
        /// <param name="Property">The property to set, such as Flags</param>
        /// <param name="Value">The new value for that property</param>
        /// <returns>
        /// The former value for this property. If there was a configuration error, a SourceConfigurationException is thrown.
        /// </returns>
        public int ModifyConfiguraiton(ConfigurationProperties Property, int Value)
        {
            // The -1 is never returned, since every path either sets it or throws.
            int ret = -1;
            switch (Property)
            {
                case ConfigurationProperties.Flags:
                    // The former value is read before the write so it can be returned.
                    ret = (int)m_InternalConfig.dwFlags;
                    // The int is reinterpreted as unsigned, so negative values keep their bit
                    // pattern.
                    m_InternalConfig.dwFlags = (uint)Value;
                    break;
                default:
                    throw new SourceConfigurationException();
            }
            return ret;
        }

        /// <summary>
        /// Retrieve the value of a channel configuration property.
        /// </summary>
        /// <param name="Property">The property to query</param>
        /// <returns>
        /// The property value. A SourceConfigurationException is throw if the value could not be returned
        /// </returns>
        public int QueryConfiguration(ConfigurationProperties Property)
        {
            switch (Property)
            {
                case ConfigurationProperties.Flags:
                    return (int)m_InternalConfig.dwFlags;
            }
            // Reached for every property other than Flags.
            throw new SourceConfigurationException();
        }

        /// <summary>
        /// Confirms the configuration parameters before creating a channel
        /// </summary>
        /// <returns>
        /// The GUID describing the new configuration to be used in channel creation.
        /// </returns>
        public Guid CreateConfigurationGuid()
        {
            // Calling this again deletes the previous registration first, so at most one is held
            // at a time and earlier returned GUIDs stop being valid.
            if (m_ConfigGuid != Guid.Empty)
            {
                jalneTorDLL.dpDeleteSourceConfiguration(ref m_ConfigGuid);
                m_ConfigGuid = Guid.Empty;
            }
            jalneTorDLL.dpCreateSourceConfiguration(ref m_InternalConfig, ref m_ConfigGuid);
               
            return m_ConfigGuid;
        }
    }
}
