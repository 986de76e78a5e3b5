/*
 * Declares two writing scripts, Korean and Cyrillic, as an enumeration.
 */
namespace Screenshot.App.Text;

internal enum OcrLanguageScript { Korean, Cyrillic }
