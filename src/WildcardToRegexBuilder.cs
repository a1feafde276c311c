/*
 * Turns a '/'-separated mask into a regex and rebuilds matched paths into keys. The constructor
 * keeps the mask parts, and buildKey reuses them with the matched file name, so isMatch and
 * buildKey share one compiled pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public class WildcardToRegexBuilder
{
    private List<string> keyStringPathList;
    private Regex wildCardMask;

    public WildcardToRegexBuilder(string a_mask)
    {
        string regExMask = "";

        keyStringPathList = a_mask.Split('/').ToList();
        for (int index = 0; index < keyStringPathList.Count; index++)
        {
            var keyStringPart = keyStringPathList[index];
            // this is the regex  to leave alone
            if (index == keyStringPathList.Count - 1)
            {
                regExMask += keyStringPart;
            }
            // plat/plat/plat/...../plat/file.yml => plat/.*/file.yml
            else if (keyStringPart == "*")
            {
                regExMask += @"([^\\\/]+[\\\/]?)+";
            }
            else
            {
                regExMask += keyStringPart + @"/";
            }
        }

        regExMask = regExMask.Replace("*", "[^\\\\\\/]+?");

        wildCardMask = new Regex(regExMask, RegexOptions.RightToLeft);
    }

    public bool isMatch(string a_path)
    {
        return wildCardMask.IsMatch(a_path);
    }

    /// <summary class="user">
    /// buildKey Function definition
    /// 
    /// Params: string, reference
    /// Returns bool
    /// </summary>
    public bool buildKey(string a_path, out string a_pathKey)
    {
        var match = wildCardMask.Match(a_path);
        a_pathKey = "";

        if (match.Success)
        {
            // full path name, refactored into pathKey
            string transformPath = match.Value;

            var fileName = transformPath.Split('/').ToList().Last();

            for (int index = 0; index < keyStringPathList.Count; index++)
            {
                var keyStringPart = keyStringPathList[index];
                if (index == keyStringPathList.Count - 1)
                {
                    a_pathKey += fileName;
                }
                else
                {
                    a_pathKey += keyStringPart + @"/";
                }
            }

            return true;
        }

        return false;
    }
}
