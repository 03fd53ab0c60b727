/*
 * Resolves runtime expressions embedded in configuration values when a proxied getter is read.
 * Intercept reads the raw value from the target object. For a string, a list of strings or a
 * dictionary of strings, it returns a copy in which each expression match found by HandleMatch is
 * replaced by the result RestExecutionContext.Current computes. The target keeps the unresolved
 * text, so each read evaluates again. Values of other types and empty collections go on to the
 * normal call.
 */
namespace Fenbeno.Connectors.SelriTo.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Castle.DynamicProxy;

    /// <summary>
    /// Interceptor implementation to intercept get_ requests for field typed string.
    /// Runs a regex to find and substitute any values that are to be calculated from the runtime context
    /// </summary>
    [Serializable]
    public class ConfigInterceptor : IInterceptor
    {
        public void Intercept(IInvocation invocation)
        {
            // The getter is invoked by reflection on the target rather than through the proxy, so
            // this read is not intercepted again.
            var value = invocation.Method.Invoke(invocation.InvocationTarget, null);
            if (value == null)
            {
                invocation.ReturnValue = null;
                return;
            }

            if (value is string text)
            {
                string currResult;
                var isMatch = HandleMatch(text, invocation.InvocationTarget, out currResult);
                // A string with no expression is returned as the same object.
                invocation.ReturnValue = isMatch ? currResult : value;
                return;
            }
             
            var strList = value as IList<string>;
            if (strList != null && strList.Count > 0)
            {
                var replaced = new List<string>(strList); // original is relevant/ needed as access could have been triggered more than once!!!
                // Indexes stay aligned with the copy, so only matched items are overwritten and
                // unmatched items keep their text.
                for (int index = 0; index < strList.Count; index++)
                {
                    var item = strList[index];
                    string currResult;
                    if (HandleMatch(item, invocation.InvocationTarget, out currResult))
                    {
                        replaced[index] = currResult;
                    }
                }
                invocation.ReturnValue = replaced;
                return;
            }

            var strDict = value as IDictionary<string, string>;
            if (strDict != null && strDict.Count > 0)
            {
                var replaced = new Dictionary<string, string>(strDict); // original is relevant/ needed as access could have been triggered more than once!!!
                foreach (var key in strDict.Keys)
                {
                    var item = strDict[key];
                    string currResult;
                    if (HandleMatch(item, invocation.InvocationTarget, out currResult))
                    {
                        replaced[key] = currResult;
                    }
                }
                invocation.ReturnValue = replaced;
                return;
            }
            // Reached for any other return type and for empty lists or dictionaries, which are
            // then returned by the real getter.
            invocation.Proceed();
        }

        /// <summary>
        /// Builds the result by copying the text between matches and appending the context result
        /// for each match. For a string of the form A E1 B E2 C, where E1 and E2 match the pattern,
        /// the result is A + r(E1) + B + r(E2) + C. Returns false, with a null result, when nothing
        /// matches.
        /// </summary>
        private bool HandleMatch(string str, object invocationTarget, out string result)
        {
            result = null;
            Match match = Regex.Match(str, RegExConstants.RegexPattern,
                RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase |
                RegexOptions.IgnorePatternWhitespace);
            if (!match.Success)
                return false;
            var pos = 0;
            result = string.Empty;
            do
            {
                var path = match.Groups[RegExConstants.ExecParams]?.Value;
                // A non-empty ExecParams group marks an executable expression, and its text then
                // stands in as Path instead of the property path. An empty ActionName group marks
                // an in-memory lookup.
                var isExec = !string.IsNullOrWhiteSpace(path);
                var isInMemory = string.IsNullOrWhiteSpace(match.Groups[RegExConstants.ActionName]?.Value);
                MatchDetail current = new MatchDetail
                {
                    Value = str,
                    Start = match.Index,
                    Length = match.Length,
                    Section = match.Groups[RegExConstants.Section]?.Value,
                    Action = match.Groups[RegExConstants.ActionName]?.Value,
                    Path = isExec ? path: match.Groups[RegExConstants.PropertyPath]?.Value,
                    Expression = match.Value,
                    Numbers = match.Groups[RegExConstants.Numbers]?.Value,
                    IsExecutable = isExec,
                    IsInMemory = isInMemory
                };
                result = result + str.Substring(pos, current.Start - pos);
                result += RestExecutionContext.Current.GetResult(current, invocationTarget);
                // pos moves past the whole match, so the next pass copies only the text after it.
                pos = (current.Start + current.Expression.Length);
                match = match.NextMatch();
            } while (match.Success);
            if (pos < str.Length)
            {
                result = result + str.Substring(pos, str.Length - pos);
            }
            return true;
        }
    }
}
