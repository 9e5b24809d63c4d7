namespace CSharpMedic.Agent;

/// <summary>
/// Encoding-aware token estimator — a general approximation of BPE tokenizer density.
///
/// Real BPE tokenizers produce different token/char ratios depending on language:
///   - ASCII / Latin / Code: ~3.5–4 chars per token (very dense, common subwords merge)
///   - Cyrillic: ~2–2.5 chars per token (multibyte UTF-8, less frequent merges)
///   - Chinese / Japanese / Korean: ~1.5–2 chars per token (each CJK ideograph ≈ 1 token)
///   - Emoji / rare Unicode: ~1 char per token (rarely merged)
///
/// Does NOT depend on any specific model or provider.
/// </summary>
public static class TokenEstimator
{
    /// <summary>
    /// Estimate token count from raw text with language-aware char density.
    /// Formula: ceil(len / charsPerToken) where density depends on dominant script.
    /// </summary>
    public static int Estimate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;

        int latin = 0, cyrillic = 0, cjk = 0;
        // Only the first 256 characters choose the script, but the ratio is applied to the full
        // length, so a long text that changes script later keeps the ratio of its opening.
        int sample = Math.Min(text.Length, 256);
        for (int i = 0; i < sample; i++)
        {
            char c = text[i];
            if (c < 0x0370) latin++;                                    // ASCII + Latin (incl. accented)
            else if (c <= 0x04FF) cyrillic++;                           // Greek + Cyrillic
            else if (c is >= '\u4E00' and <= '\u9FFF') cjk++;              // CJK Unified Ideographs
            else if (c is >= '\u3040' and <= '\u30FF') cjk++;              // Japanese Kana
            else if (c is >= '\uAC00' and <= '\uD7AF') cjk++;              // Korean Hangul syllables
        }

        // Ties go to Latin first, then Cyrillic.
        float charsPerToken = latin >= cyrillic && latin >= cjk ? 4f
            : cyrillic >= cjk ? 2.5f
            : 1.5f;

        return (int)MathF.Ceiling(text.Length / charsPerToken);
    }

    /// <summary>
    /// Estimate how many chars equivalent to a token limit, given the text density.
    /// </summary>
    public static int CharsForTokens(int tokenLimit, string? sample)
    {
        if (string.IsNullOrEmpty(sample)) return tokenLimit * 4;
        int tokens = Estimate(sample);
        if (tokens == 0) return tokenLimit * 4;
        // The ratio comes from the rounded-up token count, so it sits slightly under the chosen
        // density. For example, 10 Latin chars give 3 tokens and a ratio of 3.33, so a limit of
        // 100 yields 333 chars.
        float ratio = (float)sample.Length / tokens;
        return (int)(tokenLimit * ratio);
    }
}
