/*
 * Shows an Ethernet port setting, folding the three link flags into one line when auto-negotiation
 * is on. describe reads the auto_neg, fast and full_duplex objects that AltName builds from the
 * key.
 */
using System;
using Comms;
using Snmp;

namespace Solrenor.Config
{
    class ConfigObjectEthernetFormatter : ConfigObjectFormatter
    {
        public ConfigObjectEthernetFormatter(String nameFormat)
            : base(nameFormat)
        {
        }

        public override String describe(ObjectMetadata translation, SnmpSet data, String key, PrintItem item)
        {
            item.Valid = true;

            SnmpElement element;
            ObjectName name = new ObjectName(key);

            Boolean isAutoNeg = true;
            Boolean isFast = true;
            Boolean isFullDuplex = true;

            // A missing or invalid flag defaults to true, so a port with no auto_neg object is
            // shown as auto-negotiating.
            if (data.TryGetValueNP(name.AltName("eth.auto_neg").Full, out element) && element != null && element.IsValid)
            {
                isAutoNeg = element.Bool;
            }

            if (data.TryGetValueNP(name.AltName("eth.fast").Full, out element) && element != null && element.IsValid)
            {
                isFast = element.Bool;
            }

            if (data.TryGetValueNP(name.AltName("eth.full_duplex").Full, out element) && element != null && element.IsValid)
            {
                isFullDuplex = element.Bool;
            }

            // if auto speed is on, only show that
            if (isAutoNeg)
            {
                // All three names are claimed by this one item, and the value is always True on
                // this path.
                item.Processed = new String[] { 
                    name.AltName("eth.auto_neg").Full, 
                    name.AltName("eth.fast").Full, 
                    name.AltName("eth.full_duplex").Full
                };

                return item.Value = isAutoNeg.ToString();
            }

            // With auto-negotiation off, each flag is reported under its own key; a key naming
            // none of the three gives the no-value text.
            item.Processed = new String[] { key };

            switch (name.NameOnly)
            {
                case "eth.auto_neg": return item.Value = isAutoNeg.ToString();
                case "eth.fast": return item.Value = isFast.ToString();
                case "eth.full_duplex": return item.Value = isFullDuplex.ToString();
                default: break;
            }

            return item.Value = F.S("config_translator.value.no_value", "No Value");
        }
    }
}
