/*
 * Hashes a password as SHA-256 of its UTF-8 bytes and returns the digest as lowercase hexadecimal.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class CredentialUtilities
{
    // Use SHA256Managed class to hash password
    public static string EncodePassword(string password)
    {
        string encoded;
        using (SHA256Managed sha256Managed = new SHA256Managed())
        {
            encoded = BitConverter.ToString(sha256Managed.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        // BitConverter gives dash-separated uppercase pairs such as AB-CD. Stripping the dashes
        // and lowering the case leaves 64 hex characters for the 32-byte digest.
        encoded = encoded.Replace("-", "");
        encoded = encoded.ToLower();
        return encoded;
    }
}
