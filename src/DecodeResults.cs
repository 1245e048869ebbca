/*
 * Outcome codes for a decode attempt, with zero meaning success.
 */
namespace Symbol {
    public enum DecodeResults {
        Decoded = 0,
        NoDecode = 1,
        Timeout = 2,
        ImageFailure = 3,
        ImageKitError = 4,
        Other = 5,
    }
}
