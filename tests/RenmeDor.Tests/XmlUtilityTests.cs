using System.Xml;
using Xunit;

public class XmlUtilityTests
{
    [Fact]
    public void IntAttributeFallsBackOnTextAndMissingAttribute()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<a n='12' t='x'/>");
        Assert.Equal(12, XmlUtility.GetIntAttr(doc.DocumentElement, "n", -1));
        Assert.Equal(-1, XmlUtility.GetIntAttr(doc.DocumentElement, "t", -1));
        Assert.Equal(-1, XmlUtility.GetIntAttr(null, "n", -1));
    }
}
