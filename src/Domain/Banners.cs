/*
 * A plain data record whose virtual auto-properties hold a Guid id, name, navigation URL, image
 * path, publish flag, priority, position and summary text, with no logic of its own.
 */
using System;
namespace EInvoice.Core.Domain {
    public  class
	Banners {


	#region Constructor
	public
	Banners() { }
	#endregion

	#region Member	

	public virtual System.Guid
	    id { get; set; }

	public virtual int
	    ComID { get; set; }
	public virtual string
	    Name { get; set; }
	public virtual string
	    NavigateUrl { get; set; }
	public virtual bool
	    IsPub { get; set; }
	public virtual int
	    Priority { get; set; }
	public virtual int
	    PosId { get; set; }
	public virtual string
	    ImgPath { get; set; }

	public virtual string
	    Sumary { get; set; }
	#endregion	
    }
}
