/*
 * Declares an asynchronous contract that takes argument strings and returns text.
 */
using System.Security.Cryptography;

namespace CysaVex
{
    public interface INativeOptions
    {
        Task<string> Run(params string[] arguments);
    }
}
