/*
 * Checks how the container links visits by address and by same-key field values, and that null or
 * empty values link nothing.
 */
using System.Collections.Generic;
using System.Linq;
using VisitorRelationContainer;
using Xunit;

public class VisitorRelationContainerTests
{
    static SimpleVisit Visit(string ip, string code, string email) =>
        new SimpleVisit { ipAddress = ip, fieldVals = new Dictionary<string, string> { ["customerCode"] = code, ["email"] = email } };

    [Fact]
    public void LinksByAddressAndFieldValueTransitivelyButNotByNullOrOtherKeys()
    {
        // A–B share ip1, and B–C share e1, so A, B and C form one visitor. F's email "A" does not
        // join code "A", because the keys differ.
        var container = new VisitorRelationContainer.VisitorRelationContainer(new List<SimpleVisit> {
            Visit("ip1", "A", null), Visit("ip1", "B", "e1"), Visit("ip2", "C", "e1"),
            Visit("ip3", "D", null), Visit(null, "E", ""), Visit("", "F", "A") });
        var codes = container.fieldToVisitorSet["customerCode"];
        Assert.All(new[] { "B", "C" }, c => Assert.Equal(codes["A"], codes[c]));
        // D, E and F each stay alone, giving four visitors in total.
        Assert.Equal(4, new[] { "A", "D", "E", "F" }.Select(c => codes[c]).Distinct().Count());
        Assert.Equal(codes["B"], container.fieldToVisitorSet["email"]["e1"]);
        Assert.Equal(new[] { "ip1", "ip2" }, container.visitorList[codes["A"]].ipAddresses.OrderBy(i => i));
        // E's null address is not recorded.
        Assert.Empty(container.visitorList[codes["E"]].ipAddresses);
        Assert.Equal(4, container.visitorList.Count);
    }
}
