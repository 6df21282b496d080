/*
 * Names the five scripts that text recognition can be set to read.
 */
namespace SignPDF;

public enum OcrScript { Latin, Cyrillic, Greek, Chinese, Korean }
