/*
 * Rewrites a command's SQL from named "@name" placeholders to positional "?" markers, and rebuilds
 * the parameter collection in the order the placeholders appear in the text. Each "@" token is
 * looked up among the existing parameters, and a copy of the match is appended to a list. The
 * command's parameters are then replaced by that list, so a name used twice yields two copies, one
 * per position.
 */
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
namespace Dalrazo.Bd.Llamadas.OracleClient
{
	public static class OleDbCommandExtensions
	{
		public static void ConvertNamedParametersToPositionalParameters(IDbCommand command)
		{
			var newParameters = new List<IDbDataParameter>();
			
			command.CommandText = Regex.Replace(command.CommandText, @"(@\w*)", match =>
			                                                                    {
				                                                                    // The lookup puts "@" in front of the stored name,
				                                                                    // so "@id" in the text matches a parameter whose
				                                                                    // ParameterName is "id".
				                                                                    var parameter = command.Parameters.OfType<IDbDataParameter>().FirstOrDefault(a => "@" + a.ParameterName == match.Groups[1].Value);
				
				                                                                    if (parameter != null)
				                                                                    {
					                                                                    // The list size gives each copy its position. For
					                                                                    // example, "@a ... @b ... @a" yields parameter0,
					                                                                    // parameter1 and parameter2, and the third one
					                                                                    // copies a's settings.
					                                                                    var count = newParameters.Count;
					
					                                                                    var dataParameter = command.CreateParameter();
					                                                                    dataParameter.ParameterName = "@parameter" + count;
					                                                                    dataParameter.Direction = parameter.Direction;
					                                                                    dataParameter.DbType = parameter.DbType;
					                                                                    dataParameter.Size = parameter.Size;
					                                                                    dataParameter.Scale = parameter.Scale;
					                                                                    dataParameter.Precision = parameter.Precision;
					                                                                    dataParameter.Value = parameter.Value;
					                                                                
					                                                                    newParameters.Add(dataParameter);
				                                                                    }

				                                                                    // A "@" token that no parameter matches, such as
				                                                                    // one inside a literal, stays as it is.
				                                                                    return parameter != null ? "?" : match.Value;
			                                                                    });

			// The clear has to wait until the replace has finished, because every lookup reads the
			// original collection.
			command.Parameters.Clear();

			foreach (var p in newParameters)
				command.Parameters.Add(p);
		}
	}
}
