using Microsoft.Web.Deployment;
using System;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace WebServerFarmWatchSvc
{
    /// <summary>
    /// This class allows you to write output to different areas
    /// </summary>
    /// <remarks> This class widely borrows from MS code Microsoft.Web.Deployment.Tools</remarks>
    class OutputWriter
    {

        /// <summary>   
        /// Dumps the navigator to the output
        /// if the xpath expression if specified then use it to filter
        /// what is printed
        /// </summary> 
        /// <param name="outputWriter">writer for getting the output</param>
        public static void DumpNavigator(XmlWriter outputWriter, XPathNavigator nav, XPathExpression xPath, bool showSecure, TraceLevel verboseLevel)
        {
            // xpath filtering was specified
            Debug.Assert(outputWriter != null);
            Debug.Assert(nav != null);

            // Scalar XPath results cannot be iterated, so they are evaluated and wrapped in a
            // single result element. Node-set results are written one node at a time.
            if (xPath != null)
            {
                // query returns a boolean/number/string
                // in such scenario we need to use evaluate
                // and print results differently than ones
                // returning a nodeset
                if (xPath.ReturnType == XPathResultType.Boolean
                        || xPath.ReturnType == XPathResultType.Number
                        || xPath.ReturnType == XPathResultType.String)
                {
                    outputWriter.WriteStartElement("result");
                    outputWriter.WriteString(nav.Evaluate(xPath).ToString());
                    outputWriter.WriteEndElement();
                }
                else
                {
                    // Each matched node is written as its own top-level fragment, so several
                    // matches give several sibling elements. The caller's writer must accept
                    // fragments or supply an enclosing root.
                    XPathNodeIterator iter = nav.Select(xPath);
                    while (iter.MoveNext())
                    {
                        OutputNavigator(outputWriter, iter.Current, showSecure, verboseLevel);
                    }
                }
            }
            else
            {
                OutputNavigator(outputWriter, nav, showSecure, verboseLevel);
            }
        }

        /// <summary>   
        /// Outputs the navigator in case no XPath expression was
        /// specified
        /// </summary> 
        /// <param name="outputWriter">writer to get the output</param>
        /// <param name="nav">navigator</param>
        private static void OutputNavigator(XmlWriter outputWriter, XPathNavigator nav, bool showSecure, TraceLevel verboseLevel)
        {
            // Navigation over attributes => wrap in a fake element
            if (nav.NodeType == XPathNodeType.Attribute)
            {
                // An attribute cannot be written as standalone content. It is carried as an
                // attribute of a result element with the same name and value.
                outputWriter.WriteStartElement("result");
                outputWriter.WriteAttributeString(nav.Name, nav.Value);
                outputWriter.WriteEndElement();
            }
            else
            {
                // when the XPath is empty but outputting as XML
                // WriteSubtree allows the XML to be valid XML with
                // single root. listDep backup4 is transformed from
                // listDep backup4 to <backup4>listDep backup4</backup4>
                nav.WriteSubtree(outputWriter);
            }
        }

        /// <summary>   
        /// Dumps the deployment object As Xml
        /// </summary> 
        /// <param name="outputWriter">XmlWriter object that needs to be written out to</param>
        /// <param name="depObj">DeploymentObject to be written out</param>
        /// <param name="showSecure">Whether to show secure attributes or not</param>
        /// <param name="verboseLevel">Debugging level</param>
        /// <remarks>DeploymentObject provides an XPath interface, but for purposes of computation this is setup as
        /// an indirection. The current way to have a sure shot way to writing out the object as XML is to
        /// wrap it in the Xml writer - this logic assumes that the product does not need to support DeploymentObjects
        /// whose nodes can be Attributes, Text or Element types</remarks>
        public static void DumpObjectXml(XmlWriter outputWriter, DeploymentObject depObj, bool showSecure, TraceLevel verboseLevel)
        {
            // depObj is disposed when this call returns, including after an exception. Callers
            // must not use it afterwards.
            using (depObj)
            {
                // XmlWriter only accepts attributes before any child content. So the order must
                // stay: start element, all attributes, the verbose extras, then child elements.
                outputWriter.WriteStartElement(depObj.Name);
                foreach (DeploymentObjectAttribute attr in depObj.Attributes)
                {
                    string attrValue = GetAttributeValueForDisplay(attr, showSecure);
                    outputWriter.WriteAttributeString(attr.Name, attrValue);
                }
                // set MSDeploy.KeyAttribute if verbose and !-listRaw
                if (verboseLevel >= TraceLevel.Verbose)
                {
                    // The key attribute name and link name appear only at Verbose or higher, as
                    // extra attributes prefixed "MSDeploy.". Names are chosen so they cannot be
                    // mistaken for provider attributes.
                    if (depObj.KeyAttribute != null)
                    {
                        outputWriter.WriteAttributeString("MSDeploy.KeyAttribute", depObj.KeyAttribute.Name);
                    }
                    if (!String.IsNullOrEmpty(depObj.LinkName))
                    {
                        outputWriter.WriteAttributeString("MSDeploy.LinkName", depObj.LinkName);
                    }
                }
                // Recursion is depth-first, and each child element nests inside the parent element
                // still open here.
                foreach (DeploymentObject childObj in depObj.GetChildren())
                {
                    using (childObj)
                    {
                        DumpObjectXml(outputWriter, childObj, showSecure, verboseLevel);
                    }
                }
                // Closes the element opened for depObj. Without it the caller's enclosing element
                // would not balance.
                outputWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one console line per object, with no indentation, in depth-first order. Each line
        /// holds the absolute path and, at Verbose, the name, key attribute value and link name.
        /// </summary>
        public static void DumpObject(DeploymentObject deployObject, bool showSecure, TraceLevel verbosity)
        {
            Debug.Assert(deployObject != null);
            StringBuilder sb = new StringBuilder();
            sb.Append(deployObject.AbsolutePath);
            if (verbosity >= TraceLevel.Verbose)
            {
                sb.AppendFormat(" (name={0})", deployObject.Name);
                if (deployObject.KeyAttribute != null)
                {
                    // produce sb value for keyAttr
                    sb.AppendFormat(" (keyAttribute={0})", GetAttributeValueForDisplay(deployObject.KeyAttribute, showSecure));
                }
                if (!String.IsNullOrEmpty(deployObject.LinkName))
                {
                    sb.AppendFormat(" (linkName={0})", deployObject.LinkName);
                }
            }
            ConsoleTraceListener cl = new ConsoleTraceListener();
            cl.WriteLine(sb.ToString());
            foreach (DeploymentObject childObject in deployObject.GetChildren())
            {
                using (childObject)
                {
                    DumpObject(childObject, showSecure, verbosity);
                }
            }
        }

        /// <summary>
        /// Returns six asterisks for secure attributes unless showSecure is true. Otherwise it
        /// returns the culture-invariant value, so numbers and dates do not change with the
        /// machine's locale.
        /// </summary>
        private static string GetAttributeValueForDisplay(DeploymentObjectAttribute attribute, bool showSecure)
        {
            // Check to see if this object can be seen by user in the current context
            // Check to see if attribute.Enumerable is another processor to be done. Some properties are 
            // enumerable in the realm of obtaining the Value thru an Enumerator, but the DeploymentObjectAttributeValue
            // could be a single one - when this is not thought thru properly this would result in a crash in the
            // tool.
            Debug.Assert(attribute != null);
            Debug.Assert(attribute.Value != null);
            Debug.Assert(attribute.Value.Value != null);
            // The mask test needs only the Secure bit, whatever other Kind flags are set.
            if (!showSecure && (attribute.Kind & DeploymentObjectAttributeKind.Secure) == DeploymentObjectAttributeKind.Secure)
            {
                return "******";
            }
            else
            {
                return attribute.Value.CultureInvariantValue;
            }
        }
    }
}
