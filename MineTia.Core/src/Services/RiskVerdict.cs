/*
 * Lists three risk-check outcomes: allow, ask for confirmation, or block.
 */
namespace MineTia.Core.Services;

public enum RiskVerdict
{
  Allow, Confirm, Block
}
