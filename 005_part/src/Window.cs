/*
 * Provides script commands that create drawable window elements for a script engine: panels,
 * filled rectangles, text labels and textured images. Each element is an Action that draws itself
 * when visible, and it answers script reads and writes of members by name through a switch that
 * falls back to the shared base for position, colour, font and text. Adding an element to another
 * sets its Parent and registers it as an action of that element; disposing it detaches it from
 * that parent. Each factory passes the engine stored by SetTarget to the new element, and a panel
 * hands itself to that engine in its constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing;

using RVII;
using SD9 = SharpDX.Direct3D9;

using GustFront;
using Action = GustFront.Action;
using StringAlignment = System.Drawing.StringAlignment;

public class Window: IHasCommand {
	/// <summary>
	/// Base for every element, holding the shared state that scripts read and write by name. Each
	/// child is tracked both in a private list and as a registered action, and Add and Remove keep
	/// the two in step.
	/// </summary>
	private abstract class WindowObject: Action, IHasMember {
		protected abstract void OnRender( IGraphicsDevice r );
		
		private ScriptEngine myEngine;
		public ScriptEngine Engine { get { return myEngine; } }
		public WindowObject Parent { get; set; }
		public virtual bool Visible { get; set; }
		public virtual Rectangle Bounds { get; set; }
		public virtual Rectangle ClientBounds { get; set; }
		public virtual Color Color { get; set; }
		public virtual FontInfo Font { get; set; }
		public virtual string Text { get; set; }
		
		private List<WindowObject> myChildren = new List<WindowObject>();
		
		protected WindowObject( ScriptEngine engine, UnregisterActionCallback unreg ): base( unreg ) {
			myEngine = engine;
			Visible = true;
			Bounds = Rectangle.Empty;
			ClientBounds = Rectangle.Empty;
			Color = Color.White;
			Font = FontInfo.DefaultFont;
			Text = string.Empty;
		}
		
		/// <summary>
		/// Sets Parent before registering, so the child already knows its parent once it becomes an
		/// action of this element.
		/// </summary>
		public void Add( WindowObject wo ) {
			wo.Parent = this;
			myChildren.Add( wo );
			RegisterAction( wo );
		}
		
		/// <summary>
		/// Undoes Add in reverse order: unregisters the action, removes it from the list, then
		/// clears Parent.
		/// </summary>
		public void Remove( WindowObject wo ) {
			UnregisterAction( wo );
			myChildren.Remove( wo );
			wo.Parent = null;
		}
		
		public IList<WindowObject> GetChildren() {
			return myChildren.AsReadOnly();
		}
		
		/// <summary>
		/// Detaches from the parent before the base ending runs, so the parent's child list no
		/// longer holds an ended element.
		/// </summary>
		public override void EndOfAction() {
			if( Parent != null ) Parent.Remove( this );
			base.EndOfAction();
		}
		
		/// <summary>
		/// Hidden elements skip both their own drawing and the base render call, and an element's
		/// own OnRender drawing comes before that call.
		/// </summary>
		public override void Render( IGraphicsDevice r ) {
			if( Visible ) {
				OnRender( r );
				base.Render( r );
			}
		}
		
		/// <summary>
		/// Names cover both commands (Add, Remove, Dispose, SetClientBounds) and readable
		/// properties. Commands return a null string value. An unknown name returns false with a
		/// null result so that callers can tell it was not handled. Add and Remove cast the first
		/// argument's instance to an element, so any other object fails the cast.
		/// </summary>
		public virtual bool GetMember( string name, ScriptValue[] @params, out ScriptValue result ) {
			switch( name ) {
			case "Add":
				Add( (WindowObject)@params[0].Instance );
				result = (string)null;
				return true;
			case "Remove":
				Remove( (WindowObject)@params[0].Instance );
				result = (string)null;
				return true;
			case "Parent":
				result = new ScriptValue( Parent );
				return true;
			case "Children":
				result = new ScriptValue( CollectionUtil.CreateStdList( myChildren ) );
				return true;
			case "Dispose":
				EndOfAction();
				result = (string)null;
				return true;
			case "Visible":
				result = Visible;
				return true;
			case "X":
				result = Bounds.X;
				return true;
			case "Y":
				result = Bounds.Y;
				return true;
			case "Width":
				result = Bounds.Width;
				return true;
			case "Height":
				result = Bounds.Height;
				return true;
			case "ClientWidth":
				result = ClientBounds.Width;
				return true;
			case "ClientHeight":
				result = ClientBounds.Height;
				return true;
			case "SetClientBounds":
				// Client bounds are set only here, as four arguments x, y, width, height, because
				// SetMember has no case for them.
				ClientBounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
				result = (string)null;
				return true;
			case "Color":
				// Colour is exchanged as a packed ARGB integer; opaque white, for example, reads
				// as -1.
				result = Color.ToArgb();
				return true;
			case "Font":
				result = new ScriptValue( Font.Source );
				return true;
			case "Text":
				result = Text;
				return true;
			default:
				result = (string)null;
				return false;
			}
		}
		
		/// <summary>
		/// Rectangle is a value type returned by a property, so each positional setter builds a new
		/// Rectangle that changes one field and copies the other three. Font expects a UserElement
		/// whose Data is a FontInfo. Returns false for names it does not handle.
		/// </summary>
		public virtual bool SetMember( string name, ScriptValue[] @params ) {
			switch( name ) {
			case "Visible":
				Visible = @params[0].AsBoolean();
				return true;
			case "X":
				Bounds = new Rectangle( @params[0].AsInt32(), Bounds.Y, Bounds.Width, Bounds.Height );
				return true;
			case "Y":
				Bounds = new Rectangle( Bounds.X, @params[0].AsInt32(), Bounds.Width, Bounds.Height );
				return true;
			case "Width":
				Bounds = new Rectangle( Bounds.X, Bounds.Y, @params[0].AsInt32(), Bounds.Height );
				return true;
			case "Height":
				Bounds = new Rectangle( Bounds.X, Bounds.Y, Bounds.Width, @params[0].AsInt32() );
				return true;
			case "Color":
				Color = Color.FromArgb( @params[0].AsInt32() );
				return true;
			case "Font":
				Font = (FontInfo)((UserElement)@params[0].Instance).Data;
				return true;
			case "Text":
				Text = @params[0].AsString();
				return true;
			default:
				return false;
			}
		}
	}
	
	/// <summary>
	/// Container that draws fill rectangles behind and in front of its children and brackets the
	/// children in window mode. It is the one element that runs itself on the engine.
	/// </summary>
	private class WOPanel: WindowObject {
		struct FillingParam { public Rectangle Bounds; public Color Color; }
		
		/// <summary>
		/// Set once the panel has ended; the next Tick then unregisters the panel from the engine's
		/// thread actions instead of ticking.
		/// </summary>
		bool closing = false;
		
		/// <summary>
		/// Fill rectangles are stored relative to the panel's location; back fills are drawn before
		/// the children and fore fills after them.
		/// </summary>
		List<FillingParam> myBackColor;
		List<FillingParam> myForeColor;
		
		public WOPanel( ScriptEngine engine, UnregisterActionCallback unreg ): base( engine, unreg ) {
			myBackColor = new List<FillingParam>( 2 );
			myForeColor = new List<FillingParam>( 16 );
			
			engine.RunProcessAction( this );
		}
		
		/// <summary>
		/// Ends every registered child first, then detaches the panel from its own parent, and only
		/// then marks it closing for Tick.
		/// </summary>
		public override void EndOfAction() {
			foreach( Action a in GetRegisteredActions() ) a.EndOfAction();
			base.EndOfAction();
			closing = true;
		}
		
		public override void Tick( TimeSpan delta ) {
			if( !closing ) {
				base.Tick( delta );
			}else{
				Engine.UnregisterThreadAction( this );
			}
		}
		
		protected override void OnRender( IGraphicsDevice r ) {
		}
		
		/// <summary>
		/// Replaces the base drawing order: back fills, then the children between BeginWindowMode
		/// and EndWindowMode, then fore fills. Each fill's alpha is scaled by the panel's alpha, so
		/// a fill alpha of 128 under a panel alpha of 128 gives 128*128/255 = 64 while the fill's
		/// RGB is kept. The window mode ends with the client bounds shifted by the panel location.
		/// </summary>
		public override void Render( IGraphicsDevice r ) {
			if( this.Visible ) {
				GraphicsObjects g = (GraphicsObjects)r;
				Color c;
				Rectangle frame;
				foreach( FillingParam p in myBackColor ) {
					frame = p.Bounds;
					frame.Offset( this.Bounds.Location );
					c = p.Color;
					Visual.Paint( g, frame, Color.FromArgb( c.A * this.Color.A / 255, p.Color ) );
				}
				frame = this.ClientBounds;
				frame.Offset( this.Bounds.Location );
				Visual.BeginWindowMode( g );
				try {
					base.Render( r );
				}finally{
					Visual.EndWindowMode( g, frame, Color );
				}
				foreach( FillingParam p in myForeColor ) {
					frame = p.Bounds;
					frame.Offset( this.Bounds.Location );
					c = p.Color;
					Visual.Paint( g, frame, Color.FromArgb( c.A * this.Color.A / 255, p.Color ) );
				}
			}
		}
		
		/// <summary>
		/// AddBackColor and AddForeColor take x, y, width, height and ARGB colour, and return the
		/// hash code of the stored entry. Any other name goes to the base.
		/// </summary>
		public override bool GetMember( string name, ScriptValue[] @params, out ScriptValue result ) {
			FillingParam add;
			switch( name ) {
			case "AddBackColor":
				add.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
				add.Color = Color.FromArgb( @params[4].AsInt32() );
				myBackColor.Add( add );
				result = add.GetHashCode();
				return true;
			case "AddForeColor":
				add.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
				add.Color = Color.FromArgb( @params[4].AsInt32() );
				myForeColor.Add( add );
				result = add.GetHashCode();
				return true;
			default:
				return base.GetMember( name, @params, out result );
			}
		}
		
	}

	/// <summary>
	/// Paints its own Bounds in its Color; no parent offset is applied here.
	/// </summary>
	private class WOFill: WindowObject {
		public WOFill( ScriptEngine engine, UnregisterActionCallback unreg ): base( engine, unreg ) {
		}
		
		protected override void OnRender( IGraphicsDevice r ) {
			Visual.Paint( (GraphicsObjects)r, Bounds, Color );
		}
		
	}
	
	private class WOLabel: WindowObject {
		public StringAlignment LineAlignment { get; set; }
		public StringAlignment Alignment { get; set; }
		
		public WOLabel( ScriptEngine engine, UnregisterActionCallback unreg ): base( engine, unreg ) {
			LineAlignment = StringAlignment.Near;
			Alignment = StringAlignment.Near;
		}
		
		/// <summary>
		/// A label with zero width and height draws its text from a point. Any other size draws the
		/// text inside Bounds with both alignments. CreateLabel's five-argument form produces the
		/// point case.
		/// </summary>
		protected override void OnRender( IGraphicsDevice r ) {
			if( Bounds.Width == 0 && Bounds.Height == 0 ) {
				Visual.DrawString( (GraphicsObjects)r, Font, Text, Bounds.Location, Color );
			}else{
				Visual.DrawString( (GraphicsObjects)r, Font, Text, Bounds, Color, LineAlignment, Alignment );
			}
		}
		
		public override bool GetMember( string name, ScriptValue[] @params, out ScriptValue result ) {
			switch( name ) {
			case "LineAlignment":
				// Alignments are exchanged as StringAlignment integers: Near 0, Center 1, Far 2.
				result = (int)LineAlignment;
				return true;
			case "Alignment":
				result = (int)Alignment;
				return true;
			default:
				return base.GetMember( name, @params, out result );
			}
		}
		
		public override bool SetMember( string name, ScriptValue[] @params ) {
			switch( name ) {
			case "LineAlignment":
				LineAlignment = (StringAlignment)@params[0].AsInt32();
				return true;
			case "Alignment":
				Alignment = (StringAlignment)@params[0].AsInt32();
				return true;
			default:
				return base.SetMember( name, @params );
			}
		}
	}
	
	/// <summary>
	/// Draws a texture region, scaled from its source rectangle to its Bounds.
	/// </summary>
	private class WOImage: WindowObject {
		private TextureInfo myTexture;
		private Rectangle mySrcBounds;
		public TextureInfo Texture { get { return myTexture; } }
		public Rectangle SrcBounds { get { return mySrcBounds; } set { mySrcBounds = value; } }
		
		public WOImage( ScriptEngine engine, UnregisterActionCallback unreg, TextureInfo tex ): base( engine, unreg ) {
			myTexture = tex;
			// Both rectangles start as the size of the texture's top level, so the image first
			// draws at 1:1 from the origin.
			Bounds = new Rectangle( 0, 0, tex.Instance.GetLevelDescription(0).Width, tex.Instance.GetLevelDescription(0).Height );
			mySrcBounds = Bounds;
		}
		
		protected override void OnRender( IGraphicsDevice r ) {
			GraphicsObjects g = (GraphicsObjects)r;
			
			// Scale is Bounds size divided by source size, followed by a move to the Bounds
			// location. A 32x32 source drawn into a 64x16 Bounds scales by 2 and 0.5. The
			// transform is reset afterwards so that later sprites are not affected.
			g.SpriteBatch.Transform = SharpDX.Matrix.Scaling( (float)Bounds.Width / mySrcBounds.Width, (float)Bounds.Height / mySrcBounds.Height, 1.0F ) * SharpDX.Matrix.Translation( GSConv.Vector3( Bounds.Location ) );
			g.SpriteBatch.Draw( myTexture.Instance, GSConv.Color( Color ), GSConv.Rectangle( mySrcBounds ) );
			g.SpriteBatch.Transform = SharpDX.Matrix.Identity;
		}
		
		public override bool GetMember( string name, ScriptValue[] @params, out ScriptValue result ) {
			switch( name ) {
			case "SrcX":
				result = mySrcBounds.X;
				return true;
			case "SrcY":
				result = mySrcBounds.Y;
				return true;
			case "SrcWidth":
				result = mySrcBounds.Width;
				return true;
			case "SrcHeight":
				result = mySrcBounds.Height;
				return true;
			default:
				return base.GetMember( name, @params, out result );
			}
		}
		
		public override bool SetMember( string name, ScriptValue[] @params ) {
			switch( name ) {
			case "SrcX":
				// The source rectangle is a field, so its parts can be set in place without
				// rebuilding it.
				mySrcBounds.X = @params[0].AsInt32();
				return true;
			case "SrcY":
				mySrcBounds.Y = @params[0].AsInt32();
				return true;
			case "SrcWidth":
				mySrcBounds.Width = @params[0].AsInt32();
				return true;
			case "SrcHeight":
				mySrcBounds.Height = @params[0].AsInt32();
				return true;
			default:
				return base.SetMember( name, @params );
			}
		}
	}

	ScriptEngine myTarget;
	public void SetTarget( ScriptEngine obj ) {
		myTarget = obj;
	}
	/// <summary>
	/// Four arguments give x, y, width, height. One argument wraps an existing element. Any other
	/// count, zero included, covers the view bounds. Client bounds always start at the panel origin
	/// with the panel's size. Wrapping an element at (10,20,100,50) gives a panel at
	/// (10,20,100,50), client bounds of (0,0,100,50) and the element moved to (0,0,100,50).
	/// </summary>
	ScriptValue cmdCreatePanel( ScriptValue[] @params ) {
		WOPanel wo = new WOPanel( myTarget, null );
		if( @params.Length == 4 ) {
			wo.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
			wo.ClientBounds = new Rectangle( 0, 0, wo.Bounds.Width, wo.Bounds.Height );
		}else if( @params.Length == 1 ) {
			WindowObject wo2 = (WindowObject)@params[0].Instance;
			// The wrapper takes over the wrapped object's position, and the wrapped object moves
			// to the panel's origin, since the panel's location offsets it when drawn.
			wo.Bounds = wo2.Bounds;
			wo.ClientBounds = new Rectangle( 0, 0, wo2.Bounds.Width, wo2.Bounds.Height );
			wo2.Bounds = new Rectangle( Point.Empty, wo2.Bounds.Size );
			wo.Add( wo2 );
		}else{
			wo.Bounds = RVIIManager.Global.GetViewBounds();
			wo.ClientBounds = new Rectangle( 0, 0, wo.Bounds.Width, wo.Bounds.Height );
		}
		return new ScriptValue( wo );
	}
	/// <summary>
	/// Arguments are x, y, width, height and ARGB colour.
	/// </summary>
	ScriptValue cmdCreateFill( ScriptValue[] @params ) {
		WOFill wo = new WOFill( myTarget, null );
		wo.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
		wo.Color = Color.FromArgb( @params[4].AsInt32() );
		return new ScriptValue( wo );
	}
	/// <summary>
	/// Five arguments are x, y, font, colour and text with no size. Any other count is read as nine
	/// arguments: x, y, width, height, line alignment, alignment, font, colour and text.
	/// </summary>
	ScriptValue cmdCreateLabel( ScriptValue[] @params ) {
		WOLabel wo = new WOLabel( myTarget, null );
		if( @params.Length == 5 ) {
			wo.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), 0, 0 );
			wo.Font = (FontInfo)((UserElement)@params[2].Instance).Data;
			wo.Color = Color.FromArgb( @params[3].AsInt32() );
			wo.Text = @params[4].AsString();
		}else{
			wo.Bounds = new Rectangle( @params[0].AsInt32(), @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32() );
			wo.LineAlignment = (StringAlignment)@params[4].AsInt32();
			wo.Alignment = (StringAlignment)@params[5].AsInt32();
			wo.Font = (FontInfo)((UserElement)@params[6].Instance).Data;
			wo.Color = Color.FromArgb( @params[7].AsInt32() );
			wo.Text = @params[8].AsString();
		}
		return new ScriptValue( wo );
	}
	/// <summary>
	/// The first argument is the texture. Three arguments set the position at the source size. Five
	/// set the destination rectangle. Seven set the position and the source rectangle, drawn
	/// unscaled. Nine set both rectangles independently. Any other count keeps the texture size at
	/// the origin.
	/// </summary>
	ScriptValue cmdCreateImage( ScriptValue[] @params ) {
		WOImage wo = new WOImage( myTarget, null, (TextureInfo)@params[0].Instance );
		if( @params.Length == 3 ) {
			wo.Bounds = new Rectangle( @params[1].AsInt32(), @params[2].AsInt32(), wo.SrcBounds.Width, wo.SrcBounds.Height );
		}else if( @params.Length == 5 ) {
			wo.Bounds = new Rectangle( @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32(), @params[4].AsInt32() );
		}else if( @params.Length == 7 ) {
			wo.SrcBounds = new Rectangle( @params[3].AsInt32(), @params[4].AsInt32(), @params[5].AsInt32(), @params[6].AsInt32() );
			wo.Bounds = new Rectangle( @params[1].AsInt32(), @params[2].AsInt32(), wo.SrcBounds.Width, wo.SrcBounds.Height );
		}else if( @params.Length == 9 ) {
			wo.Bounds = new Rectangle( @params[1].AsInt32(), @params[2].AsInt32(), @params[3].AsInt32(), @params[4].AsInt32() );
			wo.SrcBounds = new Rectangle( @params[5].AsInt32(), @params[6].AsInt32(), @params[7].AsInt32(), @params[8].AsInt32() );
		}
		return new ScriptValue( wo );
	}


	/// <summary>
	/// Builds a new name-to-command map on each call, linking each script command name to its
	/// factory.
	/// </summary>
	public IDictionary<string, CommandImpl> GetCommandMap() {
		Dictionary<string, CommandImpl> CmdMap = new Dictionary<string, CommandImpl>();
		CmdMap.Add( "CreatePanel", new CommandImpl( cmdCreatePanel ) );
		CmdMap.Add( "CreateFill", new CommandImpl( cmdCreateFill ) );
		CmdMap.Add( "CreateLabel", new CommandImpl( cmdCreateLabel ) );
		CmdMap.Add( "CreateImage", new CommandImpl( cmdCreateImage ) );
		return CmdMap;
	}

}
