/*
 * A sample job that prints each parameter node's name and its value converted to the type named by
 * its type attribute, then two blank lines.
 */
namespace WebDKS
{
    using System;
    using System.Xml;

    internal class TestTask : Tasks.ITask
    {
        void Tasks.ITask.Run(XmlNodeList parameters)
        {
            foreach (XmlNode node in parameters)
            {
                Console.WriteLine("{0}\t{1}", node.Attributes["name"].Value, Convert.ChangeType(node.Attributes["value"].Value, Type.GetType(node.Attributes["type"].Value)));
            }
            Console.WriteLine();
            Console.WriteLine();
        }
    }
}
