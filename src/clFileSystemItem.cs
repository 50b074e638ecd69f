using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace TALRIRIX.Tools
{
    // Filesystem item model
    enum enumFileType
    {
        enumFile,
        enumDirectory
    }

    /// <summary>
    /// Node of the in-memory tree built from the source folder. The root has an empty name and no
    /// parent. vAddChild gives each child a name that is unique among its siblings, ignoring case.
    /// </summary>
    class clFileSystemItem
    {        
        public string strName;
        public enumFileType enumType;
        public string strFullPath;
        public List<clFileSystemItem> objChilds = new List<clFileSystemItem>();
        public clFileSystemItem objParent = null;
        /// <summary>
        /// Running byte total shared by every node. Main resets it to zero before browsing, and
        /// vBrowseDir adds to it.
        /// </summary>
        public static uint u32ChildTotalSize = 0;

        /// <summary>
        /// On verifie que le nom est de type 8.3
        /// Rappel type DOS : Nom fichier <= 8 char; extension <= 3 char
        /// </summary>
        /// <param name="FstrFileNameWE">Nom du fichier without extension</param>
        /// <param name="FstrExtension">Nom de l'extension .xxx</param>
        /// <returns>true si nom 8.3</returns>
        private static bool bCheckShortName(string FstrFileNameWE, string FstrExtension)
        {
            // Path.GetExtension keeps the leading dot, so a limit of four means a dot plus three
            // letters. For example, ".html" is 5 characters and fails.
            if (FstrExtension.Length > 4 || FstrExtension.Contains(" "))
            {
                return false;
            }

            if ((FstrFileNameWE.Length > 8) || (FstrFileNameWE.Contains(" ")))
            {
                return false;
            }

            return true;
        }

        public clFileSystemItem vAddChild(string FstrFileName,string FstrFullPath, enumFileType FenumType)
        {
            clFileSystemItem objNewItem = new clFileSystemItem();

            // On calcul le nom corrigé du fichier : Ecarte les noms non 8.3
            //  Calcul généralisé, on n'utilisera le nom proposer que si le fichier l'implique
            string strExtension = Path.GetExtension(FstrFileName);
            string strFileNameWE = Path.GetFileNameWithoutExtension(FstrFileName);
            // Dots, spaces, dashes and plus signs in the base name become underscores before the
            // length test. For example, "my file.v2" becomes base "my_file" with extension ".v2".
            strFileNameWE = strFileNameWE.Replace('.', '_');
            strFileNameWE = strFileNameWE.Replace(' ', '_');
            strFileNameWE = strFileNameWE.Replace('-', '_');
            strFileNameWE = strFileNameWE.Replace('+', '_');

            string strCorrectedFileName;
            if (!bCheckShortName(strFileNameWE, strExtension) || objChilds.Any(n => n.strName.ToLower() == (strFileNameWE + strExtension).ToLower()))
            {
                int i;
                string strShortName;
                string strShortExtension;
                int itotal;
                // Six characters leave room for "~" and one digit within eight. For example,
                // "LONGNAME.TXT" first tries "LONGNA~1.TXT".
                int len = 6;

                if (strFileNameWE.Length > len)
                {
                    strShortName = strFileNameWE.Substring(0, len);
                }
                else
                {
                    strShortName = strFileNameWE;
                    len = strFileNameWE.Length;
                }

                if (strExtension.Length > 4)
                {
                    strShortExtension = strExtension.Substring(0, 4);
                }
                else
                {
                    strShortExtension = strExtension;
                }

                i = 1;
                itotal = 0;
                do
                {                    
                    strCorrectedFileName = strShortName.ToUpper() + "~" + i.ToString() + strShortExtension.ToUpper();
                    i++;
                    // Each time the counter gains a digit, the stem loses one character so that
                    // "~10" or "~100" still fits in eight. An empty stem stays empty.
                    if (len > 0 && i.ToString().Length > (i - 1).ToString().Length)
                    {
                        len--;
                        strShortName = strShortName.Substring(0, len);
                    }

                    // The candidate is compared, ignoring case, with names already given to
                    // siblings. The loop repeats until the candidate is free.
                    itotal = objChilds.Count(n => n.strName.ToLower() == strCorrectedFileName.ToLower());
                }
                while(itotal != 0);                
            }
            else
            {
                strCorrectedFileName = strFileNameWE + strExtension;
            }

            objNewItem.strName = strCorrectedFileName;
            objNewItem.strFullPath = FstrFullPath;
            objNewItem.enumType = FenumType;
            objNewItem.objParent = this;
            objChilds.Add(objNewItem);

            return objNewItem;
        }
    }
}
