// A small working replacement for the rule engine's vocabularies, policies and their version
// infos, written from the calls that DeployRules makes: not the real library.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace Microsoft.RuleEngine
{
  /// <summary>
  /// A vocabulary's name and version.
  /// </summary>
  public record VocabularyInfo (string Name, int MajorRevision, int MinorRevision);

  /// <summary>
  /// A policy's name and version.
  /// </summary>
  public record RuleSetInfo (string Name, int MajorRevision, int MinorRevision);

  /// <summary>
  /// The vocabulary versions that a lookup found.
  /// </summary>
  public class VocabularyInfoCollection : ReadOnlyCollection<VocabularyInfo>
    {
    /// <summary>
    /// Wraps the found versions.
    /// </summary>
    internal
    VocabularyInfoCollection (IList<VocabularyInfo> infos) : base(infos)
        {
        }
    }

  /// <summary>
  /// The policy versions that a lookup found.
  /// </summary>
  public class RuleSetInfoCollection : ReadOnlyCollection<RuleSetInfo>
    {
    /// <summary>
    /// Wraps the found versions.
    /// </summary>
    internal
    RuleSetInfoCollection (IList<RuleSetInfo> infos) : base(infos)
        {
        }
    }

  /// <summary>
  /// A vocabulary, kept as its whole BRL element so that it is written out as it was read.
  /// </summary>
  public class Vocabulary
    {
    /// <summary>
    /// The vocabulary element.
    /// </summary>
    internal readonly XElement Element;

    /// <summary>
    /// Wraps a vocabulary element.
    /// </summary>
    internal
    Vocabulary (XElement element)
        {
        Element = element;
        }

    /// <summary>
    /// The vocabulary's name.
    /// </summary>
    public string Name => (string)Element.Attribute("name");
    }

  /// <summary>
  /// A policy (rule set), kept as its whole BRL element so that it is written out as it was read.
  /// </summary>
  public class RuleSet
    {
    /// <summary>
    /// The ruleset element.
    /// </summary>
    internal readonly XElement Element;

    /// <summary>
    /// Wraps a ruleset element.
    /// </summary>
    internal
    RuleSet (XElement element)
        {
        Element = element;
        }

    /// <summary>
    /// The policy's name.
    /// </summary>
    public string Name => (string)Element.Attribute("name");
    }
}
