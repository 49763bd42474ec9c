// Stand-in for the Active Directory domain controller, serving the program on this machine: a small
// LDAP server on 127.0.0.1:389 that answers the binds and searches of Mono's System.DirectoryServices
// from a directory file (blocks parted by blank lines, each a "dn: ..." line, then "attribute: value").
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Entrada = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>;

namespace DirectorioAD
{
    enum Resultado
    {
        Exito = 0,
        CredencialesInvalidas = 49
    }

    class Program
    {
        static List<Entrada> entradas = new List<Entrada>();

        static void leeDirectorio(string ruta)
        {
            Entrada actual = null;
            foreach (string linea in File.ReadAllLines(ruta))
            {
                if (linea.Trim() == "")
                {
                    actual = null;
                    continue;
                }
                if (actual == null)
                {
                    actual = new Entrada(StringComparer.OrdinalIgnoreCase);
                    entradas.Add(actual);
                }
                int dosPuntos = linea.IndexOf(':');
                string nombre = linea.Substring(0, dosPuntos);
                actual.TryAdd(nombre, new List<string>());
                actual[nombre].Add(linea.Substring(dosPuntos + 1).Trim());
            }
            // Active Directory sends memberOf with no values for a user in no group.
            foreach (Entrada entrada in entradas.Where(e => e.ContainsKey("sAMAccountName")))
                entrada.TryAdd("memberOf", new List<string>());
        }

        // A null valor asks only that the attribute have a value.
        static bool tieneValor(Entrada entrada, string atributo, string valor)
        {
            return entrada.TryGetValue(atributo, out List<string> valores) &&
                   valores.Any(v => valor == null || string.Equals(v, valor, StringComparison.OrdinalIgnoreCase));
        }

        static string texto(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

        static byte[] bytes(string texto)
        {
            return Encoding.UTF8.GetBytes(texto);
        }

        static byte[] leeBytes(Stream red, int cuantos)
        {
            byte[] leidos = new byte[cuantos];
            red.ReadExactly(leidos);
            return leidos;
        }

        // Reads one BER message: its tag, its short or long length, then its contents.
        static byte[] leeMensaje(Stream red)
        {
            byte[] cabecera = leeBytes(red, 2);
            byte[] largoLargo = leeBytes(red, cabecera[1] > 0x7F ? cabecera[1] & 0x7F : 0);
            int largo = largoLargo.Length == 0 ? cabecera[1] : largoLargo.Aggregate(0, (l, b) => l * 256 + b);
            return cabecera.Concat(largoLargo).Concat(leeBytes(red, largo)).ToArray();
        }

        // Writes the LDAPMessage that escribe fills in: its id and the operation's [APPLICATION n] sequence.
        static void envia(Stream red, int id, int operacion, Action<AsnWriter> escribe)
        {
            AsnWriter w = new AsnWriter(AsnEncodingRules.BER);
            w.PushSequence();
            w.WriteInteger(id);
            w.PushSequence(new Asn1Tag(TagClass.Application, operacion, true));
            escribe(w);
            w.PopSequence(new Asn1Tag(TagClass.Application, operacion, true));
            w.PopSequence();
            red.Write(w.Encode());
        }

        static void enviaResultado(Stream red, int id, int operacion, Resultado codigo, string mensaje)
        {
            envia(red, id, operacion, w =>
            {
                w.WriteEnumeratedValue(codigo);
                w.WriteOctetString(new byte[0]);
                w.WriteOctetString(bytes(mensaje));
            });
        }

        static void enviaEntrada(Stream red, int id, Entrada entrada)
        {
            envia(red, id, 4, w =>
            {
                w.WriteOctetString(bytes(entrada["dn"][0]));
                w.PushSequence();
                foreach (var atributo in entrada.Where(a => !new[] { "dn", "userPassword" }.Contains(a.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    w.PushSequence();
                    w.WriteOctetString(bytes(atributo.Key));
                    w.PushSetOf();
                    foreach (string valor in atributo.Value)
                        w.WriteOctetString(bytes(valor));
                    w.PopSetOf();
                    w.PopSequence();
                }
                w.PopSequence();
            });
        }

        static void conecta(Stream red, int id, AsnReader peticion)
        {
            peticion.ReadInteger();
            string nombre = texto(peticion.ReadOctetString());
            string password = texto(peticion.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0)));
            if (nombre == "" || entradas.Any(e => (tieneValor(e, "dn", nombre) || tieneValor(e, "sAMAccountName", nombre)) &&
                                                  e.TryGetValue("userPassword", out List<string> p) && p.Contains(password)))
                enviaResultado(red, id, 1, Resultado.Exito, "");
            else
                enviaResultado(red, id, 1, Resultado.CredencialesInvalidas,
                               "0x8007052E: logon failure: unknown user name or bad password.");
        }

        static void busca(Stream red, int id, AsnReader peticion)
        {
            string baseBusqueda = texto(peticion.ReadOctetString());
            // The scope is read only to spot a rootDSE request; every other search matches by dn
            // suffix, so a base or one-level search below the root returns the whole subtree,
            // unlike Active Directory, which keeps to the requested scope.
            bool alcanceBase = peticion.ReadEnumeratedBytes().Span[0] == 0;
            // The alias, size limit, time limit and typesOnly fields are skipped, and the
            // requested attribute list is never read, so each match returns all its attributes but
            // dn and userPassword, unlike Active Directory, which honours these fields.
            peticion.ReadEnumeratedBytes();
            peticion.ReadInteger();
            peticion.ReadInteger();
            peticion.ReadBoolean();
            // Filters: equalityMatch [3] (attribute and value) or present [7] (attribute alone).
            Asn1Tag tag = peticion.PeekTag();
            string atributo, valor = null;
            if (tag.TagValue == 3)
            {
                AsnReader par = peticion.ReadSequence(tag);
                atributo = texto(par.ReadOctetString());
                valor = texto(par.ReadOctetString());
            }
            else
                atributo = texto(peticion.ReadOctetString(tag));

            if (baseBusqueda == "" && alcanceBase)
            {
                // The rootDSE: the naming context is the dn of the file's first entry.
                enviaEntrada(red, id, new Entrada
                {
                    ["dn"] = new List<string> { "" },
                    ["defaultNamingContext"] = entradas[0]["dn"],
                    ["namingContexts"] = entradas[0]["dn"]
                });
            }
            else
            {
                foreach (Entrada entrada in entradas.Where(e => tieneValor(e, atributo, valor) &&
                             (baseBusqueda == "" || ("," + e["dn"][0]).EndsWith("," + baseBusqueda, StringComparison.OrdinalIgnoreCase))))
                    enviaEntrada(red, id, entrada);
            }
            enviaResultado(red, id, 5, Resultado.Exito, "");
        }

        static void atiende(TcpClient cliente)
        {
            using (cliente)
            {
                Stream red = cliente.GetStream();
                try
                {
                    while (true)
                    {
                        AsnReader mensaje = new AsnReader(leeMensaje(red), AsnEncodingRules.BER).ReadSequence();
                        int id = (int)mensaje.ReadInteger();
                        Asn1Tag operacion = mensaje.PeekTag();
                        if (operacion.TagValue == 2)        // unbind
                            return;
                        // Requests other than bind, search and unbind get no reply in this stub,
                        // while Active Directory answers each with a response.
                        if (operacion.TagValue == 0)
                            conecta(red, id, mensaje.ReadSequence(operacion));
                        else if (operacion.TagValue == 3)
                            busca(red, id, mensaje.ReadSequence(operacion));
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        static void Main(string[] args)
        {
            leeDirectorio(args[0]);
            TcpListener servidor = new TcpListener(IPAddress.Loopback, 389);
            servidor.Start();
            while (true)
            {
                TcpClient cliente = servidor.AcceptTcpClient();
                new Thread(() => atiende(cliente)).Start();
            }
        }
    }
}
