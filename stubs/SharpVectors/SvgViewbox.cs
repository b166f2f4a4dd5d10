// Stand-in for the SVG viewer control of the SharpVectors library, which no registry here serves.
// DevConn only names the control and sets its Visibility, so an empty Viewbox is all it needs.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
    }
}
