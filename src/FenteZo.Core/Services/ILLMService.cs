/*
 * One async call turns an LLMContext into an LLMResult.
 */
namespace FenteZo.Core.Services;

public interface ILLMService
{
    Task<LLMResult> InterpretAsync(LLMContext context);
}
