/*
 * Resizes an image with ImageMagick and writes it as a JPEG at quality 90. The stream-to-stream
 * overload does the work, and the other overloads open or create files and delegate to it.
 * Relative paths are resolved against the application base directory, not the working directory.
 */
using ImageMagick;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public static class ImageHelper
{
    public static void ResizeAndSaveAsJpg(Stream input, Stream output, uint maxSize)
    {
        using var imageMagick = new MagickImage(input);
        
        imageMagick.FilterType = FilterType.Lanczos;
        // The geometry is a bounding box, so the image is scaled to fit within maxSize on its
        // longer side while keeping its aspect ratio. For example, 4000x3000 with maxSize 1000
        // becomes 1000x750, and smaller images are enlarged to fit.
        imageMagick.Resize(new MagickGeometry(maxSize, maxSize) { IgnoreAspectRatio = false });
        imageMagick.Quality = 90;
        
        imageMagick.Write(output, MagickFormat.Jpg);
    }
    public static void ResizeAndSaveAsJpg(string inputPath, string outputPath, uint maxSize)
    {
        if (!Path.IsPathFullyQualified(inputPath))
            inputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, inputPath);
        
        if (!Path.IsPathFullyQualified(outputPath))
            outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, outputPath);
        
        using var _inputFile = File.OpenRead(inputPath);
        // Create truncates an existing file, so nothing of a larger old file stays after the JPEG.
        using var _outputFile = File.Create(outputPath);
        ResizeAndSaveAsJpg(_inputFile, _outputFile, maxSize);
    }
    public static void ResizeAndSaveAsJpg(Stream input, string outputPath, uint maxSize)
    {
        if (!Path.IsPathFullyQualified(outputPath))
            outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, outputPath);

        using var _outputFile = File.Create(outputPath);
        ResizeAndSaveAsJpg(input, _outputFile, maxSize);
    }
    public static void ResizeAndSaveAsJpg(byte[] input, string outputPath, uint maxSize)
    {
        if (!Path.IsPathFullyQualified(outputPath))
            outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, outputPath);

        // The stream wraps the byte array without copying it.
        using var _memoryStream = new MemoryStream(input);
        
        using var _outputFile = File.Create(outputPath);
        ResizeAndSaveAsJpg(_memoryStream, _outputFile, maxSize);
    }
}
