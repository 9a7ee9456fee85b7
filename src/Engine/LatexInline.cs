/*
 * Converts a small subset of TeX math into a plain Unicode approximation, or returns null so a
 * caller can fall back. ToUnicode starts a recursive descent in which Convert walks the string
 * with an index passed by ref. Argument reads the single token or brace group that a command, ^ or
 * _ takes, and nested groups call Convert again. Any construct it cannot express makes the whole
 * result null rather than a partial string: an unknown command, an unmapped sub- or superscript
 * character, or unbalanced braces.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NoteMark.Engine
{
    /// <summary>简单 TeX → Unicode 近似（希腊字母、运算符、上下标、\frac、\sqrt）；转不了返回 null。</summary>
    internal static class LatexInline
    {
        /// <summary>
        /// Command names without the backslash, matched case-sensitively, mapped to their output
        /// text.
        /// </summary>
        static readonly Dictionary<string, string> Symbols = BuildSymbols();
        /// <summary>
        /// Map finds a character's position in a From string and emits the character at that
        /// position in the matching To string, so each From/To pair must line up one to one.
        /// </summary>
        const string SupFrom = "0123456789+-=()naibcdefghijklmoprstuvwxyz";
        const string SupTo = "⁰¹²³⁴⁵⁶⁷⁸⁹⁺⁻⁼⁽⁾ⁿᵃⁱᵇᶜᵈᵉᶠᵍʰⁱʲᵏˡᵐᵒᵖʳˢᵗᵘᵛʷˣʸᶻ";
        const string SubFrom = "0123456789+-=()aehijklmnoprstuvx";
        const string SubTo = "₀₁₂₃₄₅₆₇₈₉₊₋₌₍₎ₐₑₕᵢⱼₖₗₘₙₒₚᵣₛₜᵤᵥₓ";

        public static string ToUnicode(string tex)
        {
            // Blank input gives null, and so does input that converts to an empty string, such as
            // "\!".
            if (string.IsNullOrWhiteSpace(tex)) return null;
            int i = 0;
            string r = Convert(tex.Trim(), ref i, false);
            return string.IsNullOrEmpty(r) ? null : r;
        }

        // 解析到串尾（或 group 为真时到匹配的 '}'）；任何无法表示的结构返回 null
        private static string Convert(string s, ref int i, bool group)
        {
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i];
                // A '}' closes the current group; at the top level there is no matching '{', so
                // the whole input fails.
                if (c == '}') { if (!group) return null; i++; return sb.ToString(); }
                if (c == '{') { i++; string g = Convert(s, ref i, true); if (g == null) return null; sb.Append(g); continue; }
                if (c == '^' || c == '_')
                {
                    i++;
                    string arg = Argument(s, ref i);
                    if (arg == null) return null;
                    // "x^2" becomes "x²" and "x_{10}" becomes "x₁₀". "x^q" fails because q has no
                    // superscript entry, and "x^\alpha" fails because α is not in the table.
                    string mapped = Map(arg, c == '^' ? SupFrom : SubFrom, c == '^' ? SupTo : SubTo);
                    if (mapped == null) return null;
                    sb.Append(mapped);
                    continue;
                }
                if (c == '\\')
                {
                    int j = i + 1;
                    // A backslash followed by a non-letter is a one-character control symbol.
                    // Spacing symbols become one space, \! is dropped, escaped specials are kept
                    // literally, and a double backslash becomes a space.
                    if (j < s.Length && !char.IsLetter(s[j]))
                    {
                        char e = s[j];
                        i = j + 1;
                        if (e == ',' || e == ';' || e == ' ' || e == ':') sb.Append(' ');
                        else if (e == '!') { }
                        else if ("{}$%&#_".IndexOf(e) >= 0) sb.Append(e);
                        else if (e == '\\') sb.Append(' ');
                        else return null;
                        continue;
                    }
                    while (j < s.Length && char.IsLetter(s[j])) j++;
                    string name = s.Substring(i + 1, j - i - 1);
                    i = j;
                    string sym;
                    // Symbols are checked first, so function names come out as the bare word:
                    // "\sin x" gives "sin x".
                    if (Symbols.TryGetValue(name, out sym)) { sb.Append(sym); continue; }
                    switch (name)
                    {
                        case "frac": case "dfrac": case "tfrac":
                        {
                            // The second argument is read only if the first succeeded.
                            // "\frac{10}{3}" gives "(10)/3" because Wrap parenthesizes
                            // multi-character parts, and "\frac12" gives "1/2" since each argument
                            // may be a single character.
                            string a = Argument(s, ref i), b = a != null ? Argument(s, ref i) : null;
                            if (b == null) return null;
                            sb.Append(Wrap(a)).Append('/').Append(Wrap(b));
                            continue;
                        }
                        case "sqrt":
                        {
                            string a = Argument(s, ref i);
                            if (a == null) return null;
                            sb.Append('√').Append(Wrap(a));
                            continue;
                        }
                        // Font and text commands keep only their argument's converted text.
                        case "text": case "mathrm": case "mathbf": case "mathit": case "operatorname": case "textbf": case "mathsf": case "boldsymbol":
                        {
                            string a = Argument(s, ref i);
                            if (a == null) return null;
                            sb.Append(a);
                            continue;
                        }
                        // Sizing and delimiter prefixes emit nothing, and a following '.' is
                        // dropped. Any other delimiter character is then copied as ordinary text,
                        // so "\left( x \right)" gives "( x )".
                        case "left": case "right": case "big": case "Big": case "bigl": case "bigr": case "displaystyle":
                            SkipSpace(s, ref i);
                            if (i < s.Length && s[i] == '.') i++;
                            continue;
                        case "quad": sb.Append("  "); continue;
                        case "qquad": sb.Append("    "); continue;
                    }
                    // Any other command name is unsupported and fails the whole conversion.
                    return null;
                }
                sb.Append(c);
                i++;
            }
            // Reaching the end while inside a group means a '{' was never closed, so the result is
            // null.
            return group ? null : sb.ToString();
        }

        // 单个记号或 {…} 组
        private static string Argument(string s, ref int i)
        {
            // Reads one argument after optional spaces: a brace group converted up to its '}', a
            // single control sequence converted on its own, or one plain character. End of input,
            // a '}' or half of a surrogate pair gives null.
            SkipSpace(s, ref i);
            if (i >= s.Length) return null;
            if (s[i] == '{') { i++; return Convert(s, ref i, true); }
            if (s[i] == '\\')
            {
                int j = i + 1;
                while (j < s.Length && char.IsLetter(s[j])) j++;
                // A backslash followed by a non-letter forms a two-character sequence. A lone
                // trailing backslash leaves just "\", which Convert then rejects.
                if (j == i + 1) j = Math.Min(j + 1, s.Length);
                string one = s.Substring(i, j - i);
                int k = 0;
                string r = Convert(one, ref k, false);
                i = j;
                return r;
            }
            if (char.IsSurrogate(s[i]) || s[i] == '}') return null;
            return s[i++].ToString();
        }

        private static string Map(string text, string from, string to)
        {
            var sb = new StringBuilder();
            foreach (char ch in text)
            {
                // Spaces are dropped, so "x^{2 n}" maps like "x^{2n}". An argument of only spaces
                // yields null.
                if (ch == ' ') continue;
                int k = from.IndexOf(ch);
                if (k < 0) return null;
                sb.Append(to[k]);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// Parenthesizes by string length: "10" becomes "(10)", while a single letter or symbol
        /// stays bare.
        /// </summary>
        private static string Wrap(string x) { return x.Length > 1 ? "(" + x + ")" : x; }

        private static void SkipSpace(string s, ref int i) { while (i < s.Length && s[i] == ' ') i++; }

        private static Dictionary<string, string> BuildSymbols()
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] pairs = {
                "alpha α", "beta β", "gamma γ", "delta δ", "epsilon ε", "varepsilon ε", "zeta ζ", "eta η", "theta θ", "vartheta ϑ",
                "iota ι", "kappa κ", "lambda λ", "mu μ", "nu ν", "xi ξ", "pi π", "varpi ϖ", "rho ρ", "sigma σ", "varsigma ς",
                "tau τ", "upsilon υ", "phi φ", "varphi φ", "chi χ", "psi ψ", "omega ω",
                "Gamma Γ", "Delta Δ", "Theta Θ", "Lambda Λ", "Xi Ξ", "Pi Π", "Sigma Σ", "Upsilon Υ", "Phi Φ", "Psi Ψ", "Omega Ω",
                "le ≤", "leq ≤", "ge ≥", "geq ≥", "ne ≠", "neq ≠", "approx ≈", "equiv ≡", "sim ∼", "simeq ≃", "cong ≅", "propto ∝",
                "ll ≪", "gg ≫", "pm ±", "mp ∓", "times ×", "div ÷", "cdot ·", "ast ∗", "star ⋆", "circ ∘", "bullet •",
                "sum ∑", "prod ∏", "coprod ∐", "int ∫", "iint ∬", "iiint ∭", "oint ∮", "partial ∂", "nabla ∇", "infty ∞",
                "forall ∀", "exists ∃", "nexists ∄", "in ∈", "notin ∉", "ni ∋", "subset ⊂", "supset ⊃", "subseteq ⊆", "supseteq ⊇",
                "cup ∪", "cap ∩", "emptyset ∅", "varnothing ∅", "setminus ∖", "land ∧", "wedge ∧", "lor ∨", "vee ∨", "neg ¬", "lnot ¬",
                "to →", "rightarrow →", "leftarrow ←", "gets ←", "leftrightarrow ↔", "Rightarrow ⇒", "Leftarrow ⇐", "Leftrightarrow ⇔",
                "implies ⟹", "iff ⟺", "mapsto ↦", "uparrow ↑", "downarrow ↓", "angle ∠", "perp ⊥", "parallel ∥", "degree °",
                "cdots ⋯", "ldots …", "dots …", "vdots ⋮", "ddots ⋱", "prime ′", "hbar ℏ", "ell ℓ", "Re ℜ", "Im ℑ", "aleph ℵ",
                "langle ⟨", "rangle ⟩", "lfloor ⌊", "rfloor ⌋", "lceil ⌈", "rceil ⌉", "oplus ⊕", "otimes ⊗", "therefore ∴", "because ∵",
                "sin sin", "cos cos", "tan tan", "cot cot", "sec sec", "csc csc", "log log", "ln ln", "exp exp", "lim lim", "max max",
                "min min", "sup sup", "inf inf", "det det", "arcsin arcsin", "arccos arccos", "arctan arctan", "sinh sinh", "cosh cosh",
                "tanh tanh", "mod mod", "gcd gcd", "lvert |", "rvert |", "vert |", "mid |", "Vert ‖",
            };
            foreach (var p in pairs)
            {
                // Each entry is split at its first space into name and output; a later duplicate
                // name would overwrite an earlier one.
                int sp = p.IndexOf(' ');
                d[p.Substring(0, sp)] = p.Substring(sp + 1);
            }
            return d;
        }
    }
}
