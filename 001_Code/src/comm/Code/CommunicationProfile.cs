/*
 * Base for connection settings that fixes, at construction, whether a profile is Serial or IP. The
 * type cannot change afterwards.
 */
using System;

namespace Cardinal.Io
{
    public abstract class CommunicationProfile
    {
        // Internal variables
        private CommunicationType _type;

        public enum CommunicationType
        {
            Serial,
            IP
        };

        // Constructor
        public CommunicationProfile(CommunicationType type)
        {
            _type = type;
        }

        public CommunicationType Type
        {
            get { return _type; }
        }
    }
}
