using System;
using System.Xml;

namespace ELM.Model.Media
{
    /// <summary>
    /// An interface for processing of signals before usage
    /// </summary>
    public interface ParameterEvaluator : IDisposable
    {
        string Type { get; }
        bool IsEnabled { get; set; }

        ELM.Model.Binding.IBindableTarget Target { get; }
        void evaluate();
        /// <summary>
        /// Saving of the processor state into xml
        /// </summary>
        /// <param name="node"></param>
        void save(XmlNode node);

        /// <summary>
        /// Load the processor state from the xml node
        /// </summary>
        /// <param name="node"></param>
        void load(XmlNode node);
    }
}
