/*
 * Checks a user's Active Directory credentials from the command line and records the outcome in
 * checkAD.txt beside the executable. Main takes the first two arguments, deletes any old
 * checkAD.txt and calls validarUsuario. That method binds with the credentials, looks the account
 * up by escaped sAMAccountName and turns its memberOf groups into a pipe-joined name list. It
 * returns "0" for empty input, an unknown account or a logon failure, and "2" for other errors;
 * otherwise it returns the list. Main writes the result to the file and returns 1 or 0 as the exit
 * code.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;

namespace cmdADValidar
{
    class Program
    {
        /// <summary>
        /// Builds a string such as "Ventas|Compras|", with a separator after every name. Returns
        /// null as soon as a DN has no '=' after its first character; any other exception is
        /// rethrown with its message prefixed.
        /// </summary>
        static string obtenGrupoUsuario(SearchResult result)
        {
            string dnGrupo;
            Int32 posIgual;
            Int32 posComa;
            StringBuilder nombreGruposSb = new StringBuilder();

            try
            {
                Int32 totalGrupos = result.Properties["memberOf"].Count;
                for (Int32 i = 0; i < totalGrupos; i++)
                {
                    dnGrupo = (string)result.Properties["memberOf"][i];
                    // The group name is taken between the first '=' and first unescaped ',' of each
                    // memberOf DN, so "CN=Ventas,OU=X,DC=y" gives "Ventas". Both searches start at
                    // index 1, skipping the first character.
                    posIgual = dnGrupo.IndexOf("=", 1);
                    posComa = dnGrupo.IndexOf(",", 1);
                    // A comma after a backslash is part of the name, so the search moves on. For
                    // example "CN=Lopez\, Ana,OU=X" yields "Lopez, Ana" once the Replace below
                    // unescapes it.
                    while (posComa > 0 && dnGrupo[posComa - 1] == '\\')
                        posComa = dnGrupo.IndexOf(",", posComa + 1);
                    if (-1 == posIgual)
                        return null;
                    nombreGruposSb.Append(dnGrupo.Substring(posIgual + 1,
                                         posComa - posIgual - 1).Replace("\\,", ","));
                    nombreGruposSb.Append("|");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error obteniendo los nombres de grupo. " +
                                    ex.Message);
            }
            return nombreGruposSb.ToString();

        }
        /// <summary>
        /// Replaces LDAP filter specials with a backslash and two hex digits, so "a*b" becomes
        /// "a\2ab" and matches literally instead of as a wildcard. Null or empty input comes back
        /// unchanged.
        /// </summary>
        static string escaparFiltroLdap(string valor)
        {
            if (string.IsNullOrEmpty(valor))
                return valor;

            StringBuilder sb = new StringBuilder();
            foreach (char c in valor)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
        static string validarUsuario(string usuario, string password)
        {
            string result = "";

            if (string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(password))
            {
                return "0";
            }

            // With no path, the entry binds to the machine's default domain. The credentials are
            // only checked when FindOne runs, so a bad password surfaces as an exception there.
            DirectoryEntry de = new DirectoryEntry();
            de.Username = usuario;
            de.Password = password;
            DirectorySearcher deSearch = new DirectorySearcher(de);
            deSearch.Filter = "(sAMAccountName=" + escaparFiltroLdap(usuario) + ")";
            try
            {
                SearchResult encontrado = deSearch.FindOne();
                if (encontrado == null)
                {
                    return "0";
                }
                result = obtenGrupoUsuario(encontrado);
                if (result == null)
                {
                    result = "2";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo autenticar el usuario por: " + ex.Message);
                // The code is matched against the whole exception text, not only Message. Any
                // other failure, such as an unreachable server, yields "2".
                if (ex.ToString().Contains("0x8007052E"))        //logon failure: unknown user name or bad password.
                {
                    result = "0";
                }
                else
                {
                    result = "2";
                }
            }
            return result;
        }
        static int Main(string[] args)
        {
            
            string user = "";
            string password = "";
            
            // Only the first two arguments are used. A missing one stays "", which validarUsuario
            // answers with "0".
            for(int i=0; i<args.Length;i++)
            {
               
                if (i == 0)
                {
                    user = args[0];
                }
                if (i == 1)
                {
                    password = args[1];
                }

            }

            string parentDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            // CodeBase is a "file:" URI. Its LocalPath is the exe's own path, so checkAD.txt
            // lands beside the exe whatever the working folder.
            string checkPath = parentDir + Path.DirectorySeparatorChar + "checkAD.txt";
            // Deleting first means a run that fails before writing leaves no stale result behind.
            if (File.Exists(checkPath))
            {
                File.Delete(checkPath);
            }

            string resMsg = validarUsuario(user, password);

            // Anything but "0" or "2" counts as success. This includes "" for an account with no
            // groups, which writes just "1".
            if ((resMsg != "0") & (resMsg != "2"))
            {
                Console.WriteLine("¡Usuario validado!");

                // Create a file to the parent directory named checkAD.txt ,  write the message, close it.                
                using (FileStream fs = File.Create(checkPath))
                {
                    // GetBytes emits no byte-order mark even though the encoding is built with
                    // one, so the file holds only the text.
                    byte[] contenido = new UTF8Encoding(true).GetBytes("1" + resMsg);
                    fs.Write(contenido, 0, contenido.Length);
                }
                return 1;
            }
            else
            {
                Console.WriteLine("Usuario o contraseña no válida");

                using (FileStream fs = File.Create(checkPath))
                {
                    // The file gets the bare code, so its first character tells the cases apart: 1
                    // for success, 0 or 2 for failure.
                    byte[] errorMessage = new UTF8Encoding(true).GetBytes(resMsg);
                    fs.Write(errorMessage, 0, errorMessage.Length);
                }
                return 0;
            }
        }
        
    }
}
