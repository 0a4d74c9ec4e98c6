namespace DVDTamer.Core.Services;


/// <summary>The user's OCR engine choice</summary>
public enum OcrProviderChoice { Auto, Azure, Windows, Tesseract, None }
