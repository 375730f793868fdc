/*
 * Cloud versions, where V2 and V3 are aliases of NodeStorage and ExchangeOnlineImportExport.
 */
namespace JalveBex.Core.Selridor.DTO.Request;

public enum CloudVersion
{
	Default = 1,
	NodeStorage = 2,
	ExchangeOnlineImportExport = 3,
	V2 = NodeStorage,
	V3 = ExchangeOnlineImportExport
}
