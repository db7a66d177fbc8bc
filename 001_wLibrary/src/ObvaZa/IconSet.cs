/*
 * Shared WPF images loaded once, when the class is first used, from files under
 * wCommon.resourceAbsolutePath. The field initializers run in order, and each calls load. When a
 * width and height are given, one source file can be decoded at several sizes, each a separate
 * BitmapImage. Each image is frozen, which makes it read-only and usable from any thread. A file
 * that fails to load leaves its field null, so users such as Disk.icon24 can get null.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using wLibrary;

namespace ObvaZa
{
  public class IconSet
  {
    public static BitmapImage baseboard16 = load("setupapi_159_16.png", 0, 0);
    public static BitmapImage blueComputer16 = load("blueComputer_32.png", 16, 16);
    public static BitmapImage blueComputer20 = load("blueComputer_32.png", 20, 20);
    public static BitmapImage blueComputer32 = load("blueComputer_32.png", 0, 0);
    public static BitmapImage cpu16 = load("cpu_16.png", 0, 0);
    public static BitmapImage disk24 = load("dmdskres_362.png", 24, 24);
    public static BitmapImage gpu16 = load("gpu_16.png", 0, 0);
    public static BitmapImage grayComputer16 = load("grayComputer_32.png", 16, 16);
    public static BitmapImage grayComputer20 = load("grayComputer_32.png", 20, 20);
    public static BitmapImage grayComputer32 = load("grayComputer_32.png", 0, 0);
    public static BitmapImage greenComputer32 = load("greenComputer_32.png", 0, 0);
    public static BitmapImage memory16 = load("ram_16.png", 0, 0);
    public static BitmapImage nic16 = load("nic_16.png", 0, 0);
    public static BitmapImage redComputer16 = load("redComputer_32.png", 16, 16);
    public static BitmapImage redComputer20 = load("redComputer_32.png", 20, 20);
    public static BitmapImage redComputer32 = load("redComputer_32.png", 0, 0);
    public static BitmapImage remoteMstsc16 = load("remote_mstsc_16.png", 0, 0);
    public static BitmapImage remoteMstsc20 = load("remote_mstsc_32.png", 20, 20);
    public static BitmapImage remoteMstsc32 = load("remote_mstsc_32.png", 0, 0);
    public static BitmapImage remoteTightVnc16 = load("remote_tightvnc_16.png", 0, 0);
    public static BitmapImage remoteTightVnc20 = load("remote_tightvnc_32.png", 20, 20);
    public static BitmapImage remoteTightVnc32 = load("remote_tightvnc_32.png", 0, 0);
    public static BitmapImage vhd24 = load("dmdskres_455.png", 24, 24);
    public static BitmapImage yellowShield20 = load("mstscax_13546_32.png", 20, 20);
    public static BitmapImage yellowComputer32 = load("yellowComputer_32.png", 0, 0);

    private static BitmapImage load(string fileName, int width = 0, int height = 0)
    {
      try
      {
        BitmapImage ret = new BitmapImage();
        ret.BeginInit();
        ret.UriSource = new Uri(wCommon.resourceAbsolutePath + fileName, UriKind.Absolute);
        // Scaling happens only when both sizes are positive; with 0, or only one positive size,
        // the image keeps its native size.
        if (width > 0 && height > 0)
        {
          ret.DecodePixelWidth = width;
          ret.DecodePixelHeight = height;
        }
        ret.EndInit();
        // Freezing lets background threads hand these images to the UI.
        ret.Freeze();
        return ret;
      }
      catch
      {
        return null;
      }
    }
  }
}
