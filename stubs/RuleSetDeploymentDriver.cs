// A small working replacement for the rule engine's deployment driver, written from the calls
// that DeployRules makes: not the real library. It deploys by marking policies in the rule store
// stand-in; no engine runs them.
using System;
using Microsoft.RuleEngine;

namespace Microsoft.BizTalk.RuleEngineExtensions
{
  /// <summary>
  /// Deploys and undeploys policies of the rule store, whose file is named by the environment
  /// variable RULE_STORE_PATH, else RuleStore.xml in the current folder.
  /// </summary>
  public class RuleSetDeploymentDriver
    {
    private readonly SqlRuleStore ruleStore = new SqlRuleStore(Environment.GetEnvironmentVariable("RULE_STORE_PATH") ?? "RuleStore.xml");

    /// <summary>
    /// The rule store that this driver deploys from.
    /// </summary>
    public RuleStore
    GetRuleStore ()
        {
        return ruleStore;
        }

    /// <summary>
    /// Deploys a published policy version.
    /// </summary>
    public void
    Deploy (RuleSetInfo info)
        {
        ruleStore.SetDeployed(info, true);
        }

    /// <summary>
    /// Undeploys a policy version.
    /// </summary>
    public void
    Undeploy (RuleSetInfo info)
        {
        ruleStore.SetDeployed(info, false);
        }

    /// <summary>
    /// Whether the policy version is deployed.
    /// </summary>
    public bool
    IsRuleSetDeployed (RuleSetInfo info)
        {
        return ruleStore.IsDeployed(info);
        }
    }
}
