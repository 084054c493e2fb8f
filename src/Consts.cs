/*
 * Holds fixed Russian error texts used internally when editing or looking up a payment type fails.
 */
namespace Brarovo.Front.Api.VeldeDex
{
	internal static class Consts
	{
		#region внутренние описания ошибок
		internal static class InternalErrors
		{
			public const string PAYMENT_EDIT_ERROR = "Ошибка редактирования типа оплаты";
			public const string PAYMENT_TYPE_NOT_FOUND = "Тип оплаты не найден";
		}
		#endregion
	}
}
