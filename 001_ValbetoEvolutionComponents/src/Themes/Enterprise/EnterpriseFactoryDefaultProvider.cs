/*
 * Plugin with no start-up work that supplies a display name, a description and a fixed GUID
 * identifying its factory default scripted widgets.
 */
using System;
using Valbeto.Evolution.Extensibility.UI.Version1;
using Valbeto.Evolution.Extensibility.Version1;

namespace Valbeto.Evolution.Themes.Enterprise
{
    public class EnterpriseFactoryDefaultProvider : IScriptedContentFragmentFactoryDefaultProvider, IPlugin
    {
        public string Name
        {
            get
            {
                return "Enterprise Theme Factory Default Scripted Widget Provider";
            }
        }

        public string Description
        {
            get
            {
                return "Provides access to Enterprise Theme variant factory default scripted widgets.";
            }
        }

        /// <summary>
        /// Does no setup, so nothing must happen before the identifier is read.
        /// </summary>
        public void Initialize()
        {
            return;
        }

        /// <summary>
        /// Parsed from a 32-digit hex string without hyphens; the property below returns this same
        /// value on every read.
        /// </summary>
        private readonly Guid Identifier = Guid.Parse("e7cfd0eff3d94eb6b8b146843cda2762");

        public Guid ScriptedContentFragmentFactoryDefaultIdentifier
        {
            get { return Identifier; }
        }
    }
}
