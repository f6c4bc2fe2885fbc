/*
 * Declares a workflow by the HashTypeEnum value it uses.
 */
using Resources.Types;

namespace IBusinessLogic.Entities.WorkFlow
{
   public interface IWorkFlow
   {
      HashTypeEnum HashType { get; }
   }
}
