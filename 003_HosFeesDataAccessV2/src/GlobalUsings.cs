// The entities and adapters of this part name IEntity plainly; there is one IEntity, HosFees.DataAccess.IEntity.
global using HosFees.DataAccess;
