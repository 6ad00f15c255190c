/*
 * Serves GIF images from ~/images/interface, caching their bytes in the application cache with one
 * table per image type. ParseRequest builds a cache key and a relative file path from the query
 * string. GetImage returns the cached bytes or loads the file once and stores it. ProcessRequest
 * writes the result with a long expiry.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;

public class RenderInterface : BaseHandler
{
    private enum ImageType
    {
        Part,
        Toolbar
    }
    /// <summary>
    /// Part requests replace this value with their "colorset" query value; toolbar images never use
    /// it.
    /// </summary>
    private string _colorSet = "blue";
    private ImageType _imgType;
    private string _filekey = string.Empty;
    private string _filename = string.Empty;

    private Hashtable PartImageBag
    {
        get
        {
            Hashtable bag = (Hashtable)Cache["__partImgBag"];
            if (bag == null)
            {
                // Wrapped with Hashtable.Synchronized because the cached table is shared by
                // concurrent requests.
                bag = Hashtable.Synchronized(new Hashtable());
                Cache["__partImgBag"] = bag;
            }

            return bag;
        }
    }

    private Hashtable ToolbarImageBag
    {
        get
        {
            Hashtable bag = (Hashtable)Cache["__tlbImgBag"];
            if (bag == null)
            {
                bag = Hashtable.Synchronized(new Hashtable());
                Cache["__tlbImgBag"] = bag;
            }

            return bag;
        }
    }

    private byte[] GetImage()
    {
        Hashtable bag;
        if (_imgType == ImageType.Part)
        {
            bag = PartImageBag;
        }
        else
        {
            bag = ToolbarImageBag;
        }

        byte[] image = (byte[])bag[_filekey];
        if (image == null)
        {
            image = LoadImageFromFile(_filename);
            // A failed load's one-byte array is cached as well, so the file is not read again
            // until the cache entry is evicted.
            bag[_filekey] = image;
        }

        return image;
    }

    private byte[] LoadImageFromFile(string imageFile)
    {
        FileStream fstream = null;
        try
        {
            string baseDir = Path.GetFullPath(Server.MapPath("~/images/interface/"));
            // The trailing separator stops a sibling folder whose name begins with the same text
            // from passing the prefix check below.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(baseDir, string.Format("{0}.gif", imageFile)));
            // A resolved path outside the base folder, for example from a filename containing
            // "..", gives a one-byte array instead of file content.
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                return new byte[1];
            }

            FileInfo info = new FileInfo(fullPath);
            byte[] content = new byte[info.Length];
            fstream = info.OpenRead();
            fstream.Read(content, 0, (int)info.Length);
            return content;
        }
        catch
        {
            return new byte[1];
        }
        finally
        {
            if (fstream != null)
            {
                fstream.Close();
            }
        }
    }

    private void ParseRequest()
    {
        // 0 means Part and 1 means Toolbar. Any other integer is cast without a check and uses the
        // toolbar bag, and a missing value makes int.Parse throw.
        _imgType = (ImageType)int.Parse(Request.QueryString["imgtype"]);
        if (_imgType == ImageType.Part)
        {
            _colorSet = Request.QueryString["colorset"];
        }

        string filename = Request.QueryString["filename"];
        // imgtype=0, colorset=blue, filename=close gives key "blue/close" and path
        // "Part/blue/close", which loads Part/blue/close.gif. imgtype=1, filename=save gives key
        // "save" and path "Toolbar/save".
        _filekey = string.Format("{0}{1}", _imgType == ImageType.Part ? _colorSet + "/" : "", filename);
        _filename = string.Format("{0}/{1}", _imgType.ToString(), _filekey);
    }

    public override void ProcessRequest(HttpContext context)
    {
        ParseRequest();
        byte[] image = GetImage();
        if (image != null)
        {
            // Response.Expires is in minutes, so browsers may cache the image for 999 minutes.
            Response.Expires = 999;
            Response.BinaryWrite(image);
        }
    }
}
