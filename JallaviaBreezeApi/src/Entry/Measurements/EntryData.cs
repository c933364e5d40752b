/*
 * Keeps an entry's identity and authorship: its uid, name, creator and creation time. It is either
 * created fresh or read from a root element's attributes, and written back as attributes.
 */
using System;
using System.Xml;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Api.Entry.Measurements;

public class EntryData
{
    public string CreatedBy = "Administrator";
    public string CreatedDate;

    private readonly bool _pinnedToStartPage;
    public string Name;

    public EntryData(string name, RtWorkflow workflow)
    {
        // A new uid and a local creation timestamp in yyyyMMddHHmmss form.
        Uid = UniqueUid.UniqueId;
        Name = name;
        CreatedDate = DateTime.Now.ToString("yyyyMMddHHmmss");
        // The creator is copied from the workflow's entry data when there is one; otherwise it
        // stays "Administrator".
        if (workflow?.EntryData != null) CreatedBy = workflow.EntryData.CreatedBy;
    }

    public EntryData(XmlNode xmlRoot, string name)
    {
        Name = name;
        // "id" is required: if it is missing, GetNamedItem returns null and reading Value throws.
        Uid = xmlRoot.Attributes.GetNamedItem("id").Value;
        var createdBy = xmlRoot.Attributes.GetNamedItem("createdby");
        if (createdBy != null) CreatedBy = createdBy.Value;
        var createdDate = xmlRoot.Attributes.GetNamedItem("createddate");
        if (createdDate != null) CreatedDate = createdDate.Value;
        var pinnedToStartPage = xmlRoot.Attributes.GetNamedItem("pinnedToStartPage");
        if (pinnedToStartPage is { Value: not null })
            _pinnedToStartPage = bool.Parse(pinnedToStartPage.Value);
    }

    public string Uid { get; }

    public override string ToString()
    {
        return Name ?? base.ToString();
    }

    public void WriteXmlAttributes(XmlElement root, string ns)
    {
        root.SetAttribute("id", Uid);
        root.SetAttribute("createdby", CreatedBy);
        root.SetAttribute("createddate", CreatedDate);
        // The modified date is refreshed on every write.
        root.SetAttribute("modifieddate", DateTime.Now.ToString("yyyyMMddHHmmss"));
        // Written only when true, so false and missing read back the same way.
        if (_pinnedToStartPage) root.SetAttribute("pinnedToStartPage", _pinnedToStartPage.ToString());
        if (ns != null) root.SetAttribute("xmlns:xsi", "Jallavia.XML." + ns + "Xml");
        root.SetAttribute("name", Name);
    }
}
