/*
 * Pairs a name with a path to a file on disk and deletes that file when disposed, so the object's
 * lifetime bounds the file's lifetime.
 */
using System;
using System.IO;
using MPUpdater.Core.Service.API;
using System.Diagnostics;

public class UpdateFileItem :IUpdateFileItem, IDisposable
{
    private string fileName;
    private string name;

	/// <summary>
	/// Both values are stored unchecked; a null fileName surfaces only at Dispose.
	/// </summary>
	public UpdateFileItem(string name,string fileName)
    {
        this.fileName = fileName;
        this.name = name;
    }

    #region IUpdateFileItem Members

    public string FileName
    {
        get { return fileName;  }
    }
    #endregion
    #region IUpdateFileItem Members


    public string Name
    {
        get { return name; }
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
        //Delete the tmp file!!!!
        try
        {
            // A missing file is no error here; a locked file, denied access or bad path throws and
            // is caught below, so Dispose never throws.
            File.Delete(FileName);
        }
        catch (Exception ex)
        {
          //we can do nothing..
            Debug.WriteLine("UpdateFileItem.Dispose failed. Ex: " + ex.ToString());
        }
    }

    #endregion
}
