using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VOEvent.Utility
{
    /// <summary>
    /// Validates VOEvent packets against the relevant namespace XML schemas.
    /// </summary>
    public class Validator
    {
        // This validator can be set to be "lenient" to allow validation of VOEvent-schema 
        // packets with the xmlns and schemaLocation attributes in the pre-namespace-change 
        // position. Note that this requires operating on a String.
        private bool _lenient;

        private XmlReaderSettings _readerSettings;
        public Validator(ValidationEventHandler ErrorHandler)
        {
            _lenient = false;

            XmlReader miniReader = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("VOEvent.Utility.VOEventMiniNoXLink.xsd"));
            XmlReader xLinkReader = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("VOEvent.Utility.xlink.xsd"));
            XmlReader voEventReader = XmlReader.Create(Assembly.GetExecutingAssembly().GetManifestResourceStream("VOEvent.Utility.VOEvent-v2.0.xsd"));

            XmlSchemaSet schemaSet = new XmlSchemaSet();
            // The registered target namespaces must equal the URIs produced by
            // PrePatchForValidation; for example, the v1.1 namespace in a packet is rewritten to
            // this Mini namespace.
            schemaSet.Add("http://voevent.alrino.com/VOEventMini/v1.1", miniReader);
            schemaSet.Add("http://www.w3.org/1999/xlink", xLinkReader);
            schemaSet.Add("http://www.ivoa.net/xml/VOEvent/v2.0", voEventReader);

            _readerSettings = new XmlReaderSettings();
            _readerSettings.ValidationType = ValidationType.Schema;
            _readerSettings.Schemas = schemaSet;
            _readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.ProcessIdentityConstraints;
            _readerSettings.IgnoreWhitespace = true;
            // Because a handler is attached, schema errors and warnings go to it and are not
            // thrown; malformed XML still raises XmlException from Read.
            _readerSettings.ValidationEventHandler += new ValidationEventHandler(ErrorHandler);
        }

        /// <summary>
        /// This is read on every Validate call, so a change applies to the next packet.
        /// </summary>
        public bool Lenient
        {
            get { return _lenient; }
            set { _lenient = value; }
        }

        /// <summary>
        /// Validates the specified XML form of the VOEvent packet against the relevant namepace schema.
        /// </summary>
        /// <param name="XML">string containing the VOEvent to be validated.</param>
        public void Validate(String XML)
        {
            // we have to patch the packet to accommodate the schema pre-namespace
            // change ("v1.1") and the current version ("v2.0") at the same time.
            String packet = PrePatchForValidation(XML);
            // Reading through to the end drives validation; results arrive only through the
            // handler passed to the constructor.
            XmlReader reader = XmlReader.Create(new StringReader(packet),_readerSettings);
            while (reader.Read()) ;
        }

        /// <summary>
        /// Performs text-based replacements on the raw version of the packet to attempt to permit
        /// validation against the VOEvent v2.0 schema while honoring the VOEvent Mini pseudo-namespace.
        /// </summary>
        /// <param name="raw">raw version of packet text from input document.</param>
        /// <returns>text of patched packet to be validated.</returns>
        private String PrePatchForValidation(String raw)
        {
            String patched = raw;

            // overriding semantics for the base namespace attribute only work elementwise, so we have
            // to introduce a prefix to the base namespace to preserve it. We introduce the prefix into the
            // VOEvent element and qualify the entire element with the prefix so that all child elements
            // are validated against this namespace
            if (_lenient)
            {
                patched = patched.Replace("xmlns=\"http://www.ivoa.net/xml/VOEvent/v1.1\"", "xmlns:voe=\"http://www.ivoa.net/xml/VOEvent/v1.1\"");
                patched = patched.Replace("xmlns=\"http://www.ivoa.net/xml/VOEvent/v2.0\"", "xmlns:voe=\"http://www.ivoa.net/xml/VOEvent/v2.0\"");
                patched = patched.Replace("<VOEvent", "<voe:VOEvent");
                patched = patched.Replace("</VOEvent", "</voe:VOEvent");
                // This inserts the space that separates the namespace from the location in the
                // schemaLocation pair. It has to run before the URI rewrites below, which would
                // otherwise change the text it looks for.
                patched = patched.Replace("xsi:schemaLocation=\"http://www.ivoa.net/xml/VOEvent/v1.1http://www.ivoa.net/xml/VOEvent/VOEvent-v1.1.xsd\"", "xsi:schemaLocation=\"http://www.ivoa.net/xml/VOEvent/v1.1 http://www.ivoa.net/xml/VOEvent/VOEvent-v1.1.xsd\"");
            }

            // the VOEvent Mini schemas are hacked - they are slavishly identical to the VO
            // schemas except that they have an additional import statement to the generic XLink
            // schema. The VOEvent Mini schema names are disguised as the official schema
            // names for the time being. Furthermore, the base VOEvent namespaces are disguised while
            // introducing the voe: prefix. So we substitute here.
            patched = patched.Replace("http://www.ivoa.net/xml/VOEvent/v1.1", "http://voevent.alrino.com/VOEventMini/v1.1" );
            patched = patched.Replace("http://www.ivoa.net/xml/VOEvent/VOEvent-v1.1.xsd", "http://voevent.alrino.com/schema/VOEventMini-v1.1.xsd");

            // the STC schema reference disturbs the XML reader, so it is removed.
            patched = patched.Replace("xmlns=\"http://www.ivoa.net/xml/STC/stc-v1.30.xsd\"","");

            // lenient - additional, transient hacks:
            // 1. empty citations element
            // 2. space-delimited relativity string
            // 3. old eventID element
            // 4. extra name element
            // 5. units attrib
            // 6. capitalized attribute id, obsolete elements
            if (_lenient)
            {
                // Both self-closing spellings are removed.
                patched = patched.Replace("<Citations/>", "");
                patched = patched.Replace("<Citations />", "");
                patched = patched.Replace("FK5-UTC-GEO", "UTC-FK5-GEO");
                patched = patched.Replace("<EventID", "<EventIVORN");
                patched = patched.Replace("</EventID", "</EventIVORN");
                // Singleline lets .* cross line breaks, and because it is greedy, one match runs
                // from the first opening tag to the last closing tag.
                Regex nameFixer = new Regex(@"<Name>\s*(<Description>.*</Description>)\s*</Name>", RegexOptions.Singleline);
                patched = nameFixer.Replace(patched, @"$1");
                patched = patched.Replace("units=\"", "unit=\"");
                patched = patched.Replace("<AstroCoordSystem ID=", "<AstroCoordSystem id=");
                Regex instrumentKiller = new Regex(@"<Instrument>.*</Instrument>", RegexOptions.Singleline);
                patched = instrumentKiller.Replace(patched, @"");
                Regex old99Killer = new Regex(@"<Error2PA>.*</Error2PA>", RegexOptions.Singleline);
                patched = old99Killer.Replace(patched, @"");
                Regex old99KillerB = new Regex(@"<SpaceFrame>.*</SpaceFrame>", RegexOptions.Singleline);
                patched = old99KillerB.Replace(patched, @"");
            }

            return patched;
        }
    }
}
