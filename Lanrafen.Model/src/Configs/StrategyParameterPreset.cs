/*
 * Parameter presets; default(StrategyParameterPreset) is None.
 */
using System.ComponentModel.DataAnnotations;
using Lanrafen.Model.App;
using Lanrafen.Model.Core;

namespace Lanrafen.Model.Configs
{
	public enum StrategyParameterPreset
	{
		None,
		Crypto,
		Equity,
	}
}
