// A small working replacement for the rule engine's rule stores, written from the calls that
// DeployRules makes: not the real library. A store is one BRL file (XML); the rule store database
// is a stand-in of the same form that also marks items published and policies deployed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.RuleEngine
{
  /// <summary>
  /// Vocabularies and policies kept in one BRL file: a root element holding vocabulary and
  /// ruleset elements, each with a name attribute and a version child. Every change is written
  /// to the file at once.
  /// </summary>
  public abstract class RuleStore
    {
    /// <summary>
    /// Which versions a lookup returns. All returns every version.
    /// </summary>
    public enum Filter { All }

    /// <summary>
    /// The namespace of the root element of a file that the store writes anew.
    /// </summary>
    private static readonly XNamespace brlNamespace = "http://schemas.microsoft.com/businessruleslanguage/2002";
    private readonly string path;
    private readonly XDocument document;

    /// <summary>
    /// Reads the BRL file at path. A missing file is an empty store.
    /// </summary>
    /// <param name="path">the BRL file</param>
    protected
    RuleStore (string path)
        {
        this.path = path;
        document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement(brlNamespace + "brl"));
        }

    /// <summary>
    /// Every version of every vocabulary.
    /// </summary>
    public VocabularyInfoCollection
    GetVocabularies (Filter filter)
        {
        return GetVocabularies(null, filter);
        }

    /// <summary>
    /// Every version of the vocabularies of that exact name, or of all names when it is null.
    /// </summary>
    public VocabularyInfoCollection
    GetVocabularies (string name, Filter filter)
        {
        return new VocabularyInfoCollection(Items("vocabulary", name).Select(item => new VocabularyInfo(NameOf(item), Revision(item, "major"), Revision(item, "minor"))).ToList());
        }

    /// <summary>
    /// The vocabulary of that name and version, without the store's marks.
    /// </summary>
    public Vocabulary
    GetVocabulary (VocabularyInfo info)
        {
        return new Vocabulary(Unmarked(Get("vocabulary", info.Name, info.MajorRevision, info.MinorRevision)));
        }

    /// <summary>
    /// Every version of every policy.
    /// </summary>
    public RuleSetInfoCollection
    GetRuleSets (Filter filter)
        {
        return GetRuleSets(null, filter);
        }

    /// <summary>
    /// Every version of the policies of that exact name, or of all names when it is null.
    /// </summary>
    public RuleSetInfoCollection
    GetRuleSets (string name, Filter filter)
        {
        return new RuleSetInfoCollection(Items("ruleset", name).Select(item => new RuleSetInfo(NameOf(item), Revision(item, "major"), Revision(item, "minor"))).ToList());
        }

    /// <summary>
    /// The policy of that name and version, without the store's marks.
    /// </summary>
    public RuleSet
    GetRuleSet (RuleSetInfo info)
        {
        return new RuleSet(Unmarked(Get("ruleset", info.Name, info.MajorRevision, info.MinorRevision)));
        }

    /// <summary>
    /// Removes a policy version. A deployed one is refused.
    /// </summary>
    public void
    Remove (RuleSetInfo info)
        {
        XElement item = Get("ruleset", info.Name, info.MajorRevision, info.MinorRevision);
        if ((string)item.Attribute("deployed") == "true")
            {
            throw new ArgumentException(Describe("ruleset", info.Name, info.MajorRevision, info.MinorRevision) + " is deployed; undeploy it first.");
            }
        item.Remove();
        Save();
        }

    /// <summary>
    /// Removes a vocabulary version.
    /// </summary>
    public void
    Remove (VocabularyInfo info)
        {
        Get("vocabulary", info.Name, info.MajorRevision, info.MinorRevision).Remove();
        Save();
        }

    /// <summary>
    /// Adds a copy of a vocabulary or ruleset element, marked published when asked, and writes
    /// the file. A name and version that the store holds already is refused.
    /// </summary>
    /// <param name="item">the element</param>
    /// <param name="publish">whether to mark it published</param>
    protected void
    AddItem (XElement item, bool publish)
        {
        string kind = item.Name.LocalName;
        string name = NameOf(item);
        int major = Revision(item, "major");
        int minor = Revision(item, "minor");
        if (Find(kind, name, major, minor) != null)
            {
            throw new ArgumentException(Describe(kind, name, major, minor) + " already exists in " + path + ".");
            }
        XElement copy = new XElement(item);
        if (publish)
            {
            copy.SetAttributeValue("published", "true");
            }
        document.Root.Add(copy);
        Save();
        }

    /// <summary>
    /// The element of one kind, name and version, or null when the store lacks it.
    /// </summary>
    internal XElement
    Find (string kind, string name, int major, int minor)
        {
        return Items(kind, name).FirstOrDefault(item => Revision(item, "major") == major && Revision(item, "minor") == minor);
        }

    /// <summary>
    /// The element of one kind, name and version; throws when the store lacks it.
    /// </summary>
    internal XElement
    Get (string kind, string name, int major, int minor)
        {
        XElement item = Find(kind, name, major, minor);
        if (item == null)
            {
            throw new ArgumentException(Describe(kind, name, major, minor) + " does not exist in " + path + ".");
            }
        return item;
        }

    /// <summary>
    /// Names an item and its version for a message.
    /// </summary>
    internal static string
    Describe (string kind, string name, int major, int minor)
        {
        return (kind == "ruleset" ? "Policy " : "Vocabulary ") + name + " version " + major + "." + minor;
        }

    /// <summary>
    /// Writes the store to its file.
    /// </summary>
    internal void
    Save ()
        {
        document.Save(path);
        }

    /// <summary>
    /// The elements of one kind, matched by local name, of that exact name or of all names.
    /// </summary>
    private IEnumerable<XElement>
    Items (string kind, string name)
        {
        return document.Root.Elements().Where(item => item.Name.LocalName == kind && (name == null || NameOf(item) == name));
        }

    /// <summary>
    /// The name attribute of an item.
    /// </summary>
    private static string
    NameOf (XElement item)
        {
        return (string)item.Attribute("name");
        }

    /// <summary>
    /// The major or minor attribute of an item's version child.
    /// </summary>
    private static int
    Revision (XElement item, string part)
        {
        return (int)item.Elements().First(child => child.Name.LocalName == "version").Attribute(part);
        }

    /// <summary>
    /// A copy of an item without the published and deployed marks, as it is handed out.
    /// </summary>
    private static XElement
    Unmarked (XElement item)
        {
        XElement copy = new XElement(item);
        copy.SetAttributeValue("published", null);
        copy.SetAttributeValue("deployed", null);
        return copy;
        }
    }

  /// <summary>
  /// A store over one BRL file, as read from or written to disk.
  /// </summary>
  public class FileRuleStore : RuleStore
    {
    /// <summary>
    /// Opens the BRL file at path; a missing file is an empty store until something is added.
    /// </summary>
    public
    FileRuleStore (string path) : base(path)
        {
        }

    /// <summary>
    /// Adds a vocabulary and writes the file.
    /// </summary>
    public void
    Add (Vocabulary vocabulary)
        {
        AddItem(vocabulary.Element, false);
        }

    /// <summary>
    /// Adds a policy and writes the file.
    /// </summary>
    public void
    Add (RuleSet ruleSet)
        {
        AddItem(ruleSet.Element, false);
        }
    }

  /// <summary>
  /// The stand-in for the rule store database: a BRL file whose items also carry a published
  /// mark, and whose policies a deployed mark.
  /// </summary>
  public class SqlRuleStore : RuleStore
    {
    /// <summary>
    /// Opens the rule store file at path.
    /// </summary>
    internal
    SqlRuleStore (string path) : base(path)
        {
        }

    /// <summary>
    /// Adds a vocabulary, published when asked.
    /// </summary>
    public void
    Add (Vocabulary vocabulary, bool publish)
        {
        AddItem(vocabulary.Element, publish);
        }

    /// <summary>
    /// Adds a policy, published when asked.
    /// </summary>
    public void
    Add (RuleSet ruleSet, bool publish)
        {
        AddItem(ruleSet.Element, publish);
        }

    /// <summary>
    /// Whether the policy version is in the store and deployed.
    /// </summary>
    internal bool
    IsDeployed (RuleSetInfo info)
        {
        XElement item = Find("ruleset", info.Name, info.MajorRevision, info.MinorRevision);
        return item != null && (string)item.Attribute("deployed") == "true";
        }

    /// <summary>
    /// Marks a policy version deployed or not. Only a published policy can be deployed.
    /// </summary>
    internal void
    SetDeployed (RuleSetInfo info, bool deployed)
        {
        XElement item = Get("ruleset", info.Name, info.MajorRevision, info.MinorRevision);
        if (deployed && (string)item.Attribute("published") != "true")
            {
            throw new ArgumentException(Describe("ruleset", info.Name, info.MajorRevision, info.MinorRevision) + " is not published and cannot be deployed.");
            }
        item.SetAttributeValue("deployed", deployed ? "true" : null);
        Save();
        }
    }
}
