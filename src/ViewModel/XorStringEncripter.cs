/*
 * Scrambles a stream by XORing its first 100 bytes with the password's characters, cycling through
 * them, and copies the rest unchanged into a new memory stream rewound to the start. Because XOR
 * undoes itself, Encrypt and Decrypt run the same routine.
 */
using System;
using System.IO;

namespace IxdaVan.ViewModel
{
    class XorStringEncripter
    {
        string __passWord;

        public XorStringEncripter(string password) 
        {
            // An empty password would leave no key characters to cycle through.
            if (password.Length == 0)
            {  
             throw new Exception("invalide password");
            }
            __passWord = password;        
        }


        public MemoryStream Encrypt(Stream streamToEncrypt) 
        {
         return __encript(streamToEncrypt);                
        }

        public MemoryStream Decrypt(Stream encriptedStream)
        {
         return __encript(encriptedStream);    
        }

        private MemoryStream __encript(Stream streamToEncrypt) 
        {
           MemoryStream outputStream = new MemoryStream((int)streamToEncrypt.Length);
           int positionInPassword=0;
           // Only bytes 0 to 99 are XORed; with password "abc" the key runs a, b, c, a, b, c and
           // so on, each char cast to its low byte.
           for (int i = 0; i <100; i++)
           {
               __corectPositionInPassWord(ref  positionInPassword);
               outputStream.WriteByte((byte)(streamToEncrypt.ReadByte()^(byte)__passWord[positionInPassword]));               
               positionInPassword++;
           }

           byte[] remaining = new Byte[streamToEncrypt.Length - 100];
           streamToEncrypt.Read(remaining, 0, (int)streamToEncrypt.Length - 100);
           outputStream.Write(remaining, 0, remaining.Length);
           outputStream.Position = 0;
           return outputStream;
        }

        private void __corectPositionInPassWord(ref int positionInPassword) 
        {
          if (positionInPassword == __passWord.Length) 
          {
              positionInPassword=0;
          }
        }


    }
}
